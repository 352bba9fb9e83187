/*
 * Checks how gear is worn and filed into the panel: AutoEquip into free slots, a shield that
 * follows one-handed weapons, extra trinket slots, ammo slots and keys, and the Weapon 2 holster
 * with its swap key and body display. Items come from "give", "craft" and "equip" commands or from
 * Play.Put. Their worn state and slot positions in rows 7 and up are read straight from the
 * inventory. SwordInHandAxeInWeapon2 builds the shared start for the two holster tests, so both
 * begin with the inventory open.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Wearing gear: AutoEquip, AutoShield, the extra trinket and utility slots, ammo slots and Weapon 2.</summary>
public class WearingTests
{
    [Fact]
    public void J9_picked_up_or_crafted_gear_is_worn_and_filed_only_where_its_slot_is_free()
    {
        var game = Play.New();
        game.Run("give HelmetLeather");
        // A new helmet is worn at once in the head slot at (0,7).
        Assert.True(Play.ItemAt(0, 7).m_equipped);
        game.Run("give HelmetBronze");
        Assert.False(Play.Item("HelmetBronze").m_equipped);
        // The head slot is taken, so the second helmet is neither worn nor filed into a slot; it
        // stays in the grid.
        Assert.True(Play.Item("HelmetBronze").m_gridPos.y < 7);

        game.Run("give Wood 10");
        game.Run("craft ArmorLeatherChest");
        Assert.True(Play.ItemAt(1, 7).m_equipped);

        game.Run("config \"1 - Inventory\" TrinketSlots 2");
        game.Run("give TrinketBronzeHealth");
        game.Run("give TrinketBronzeStamina");
        // With two trinket slots, the second trinket fills the extra slot at (4,8).
        Assert.Equal("TrinketBronzeStamina", Play.ItemAt(4, 8).m_dropPrefab.name);

        game.Run("config \"3 - Behaviour\" AutoEquip false");
        game.Run("craft ArmorLeatherLegs");
        // With AutoEquip off, crafted gear isn't worn.
        Assert.False(Play.Item("ArmorLeatherLegs").m_equipped);
    }

    [Fact]
    public void J10_a_one_handed_weapon_brings_the_sets_shield_along_and_takes_it_away_a_frame_after()
    {
        var game = Play.New();
        game.Run("give SwordBronze");
        game.Run("give ShieldWood");
        ItemDrop.ItemData shield = Play.Item("ShieldWood");
        // The shield is filed into the shield slot at (7,7) and stays there when it is taken off
        // along with the sword.
        Assert.Equal(new Vector2i(7, 7), shield.m_gridPos);
        game.Run("unequip SwordBronze");
        Assert.False(shield.m_equipped);
        Assert.Equal(new Vector2i(7, 7), shield.m_gridPos);
        game.Run("equip SwordBronze");
        // Wearing the one-handed sword again brings the slot's shield back.
        Assert.True(shield.m_equipped);

        game.Run("unequip SwordBronze");
        game.Run("config \"3 - Behaviour\" AutoShieldWithAxes false");
        game.Run("give AxeBronze");
        game.Run("equip AxeBronze");
        Assert.True(Play.Item("AxeBronze").m_equipped);
        // With AutoShieldWithAxes off, an axe is worn without the shield.
        Assert.False(shield.m_equipped);
    }

    [Fact]
    public void J11_extra_trinkets_are_worn_with_effect_modifiers_and_wear_until_their_slots_are_switched_off()
    {
        var game = Play.New();
        game.Run("config \"1 - Inventory\" TrinketSlots 3");
        game.Run("give TrinketBronzeHealth");
        game.Run("give TrinketBronzeStamina");
        game.Run("give TrinketBronzeHealth");
        game.Run("frames 20");
        // Three trinket slots give extra slots at (4,8) and (5,8); 20 frames let all three settle.
        ItemDrop.ItemData stamina = Play.ItemAt(4, 8), second = Play.ItemAt(5, 8);
        Assert.Equal("TrinketBronzeStamina", stamina.m_dropPrefab.name);
        Assert.True(stamina.m_equipped && second.m_equipped);
        Assert.Contains("effects: TrinketHealth, TrinketStamina", game.Run("show equipped"));
        // Each extra trinket's modifiers count, so run stamina and movement each drop by 0.1.
        Assert.Equal(-0.1f, Player.m_localPlayer.GetEquipmentRunStaminaModifier(), 3);
        Assert.Equal(-0.1f, Player.m_localPlayer.GetEquipmentMovementModifier(), 3);
        // Worn extra trinkets lose durability like worn gear.
        Assert.True(stamina.m_durability < stamina.GetMaxDurability());

        game.Run("config \"1 - Inventory\" TrinketSlots 1");
        game.Run("frames 2");
        // Dropping to one trinket slot moves both extra trinkets back into the grid after a couple
        // of frames.
        Assert.True(stamina.m_gridPos.y < 7 && second.m_gridPos.y < 7);
        Assert.DoesNotContain("TrinketStamina", game.Run("show equipped"));

        game.Run("config \"1 - Inventory\" TrinketSlots 2");
        game.Run("inventory open");
        // Right-clicking a grid trinket wears it into the reopened extra slot; the cell name is
        // one-based, hence the +1.
        game.Run($"click \"Cell {stamina.m_gridPos.x + 1},{stamina.m_gridPos.y + 1}\" right");
        Assert.Equal(new Vector2i(4, 8), stamina.m_gridPos);
    }

    [Fact]
    public void J16_the_ammo_keys_pick_an_ammo_slot_and_the_ammo_button_opens_the_drawer()
    {
        var game = Play.New();
        game.Run("give ArrowWood 20");
        game.Run("give ArrowFlint 30");
        game.Run("equip ArrowWood");
        game.Run("equip ArrowFlint");
        // Equipping wood, flint and then wood again fills ammo slots 1 and 2 and leaves wood
        // selected, so Alt+2 has a change to make.
        game.Run("equip ArrowWood");
        Assert.Contains("Flint arrow x30", game.Run("key LeftAlt+Alpha2"));
        Assert.True(Play.Item("ArrowFlint").m_equipped);
        Assert.Contains("Ammo slot 3 is empty", game.Run("key LeftAlt+Alpha3"));

        game.Run("inventory open");
        // Reads the drawer's current state first, so the two toggles are checked against it
        // whatever it is.
        bool open = game.Run("show screen BraneNoPanel").Contains("SlotAmmo2");
        game.Run("click AmmoToggle");
        Assert.Equal(!open, game.Run("show screen BraneNoPanel").Contains("SlotAmmo2"));
        game.Run("click AmmoToggle");
        Assert.Equal(open, game.Run("show screen BraneNoPanel").Contains("SlotAmmo2"));
    }

    /// <summary>A sword in hand and an axe in the Weapon 2 slot, with the inventory open.</summary>
    private static Example.Session SwordInHandAxeInWeapon2()
    {
        var game = Play.New();
        game.Run("give SwordBronze");
        game.Run("give AxeBronze");
        game.Run("inventory open");
        Play.Put(game, "AxeBronze", "SlotHolster");
        return game;
    }

    [Fact]
    public void J17_the_hide_key_swaps_with_weapon_2_unless_an_own_key_is_bound()
    {
        var game = SwordInHandAxeInWeapon2();
        game.Run("inventory close");
        game.Run("key R");
        Assert.True(Play.Item("AxeBronze").m_equipped);
        // With no own key bound, the hide key swaps: the axe comes into hand and the sword goes
        // into the holster at (6,10).
        Assert.Equal(new Vector2i(6, 10), Play.Item("SwordBronze").m_gridPos);

        game.Run("config \"2 - Hotkeys\" Weapon2Swap G");
        game.Run("key R");
        // Once Weapon2Swap has its own key, R only hides the axe and the holster keeps the sword.
        Assert.False(Play.Item("AxeBronze").m_equipped);
        Assert.Equal(new Vector2i(6, 10), Play.Item("SwordBronze").m_gridPos);
        game.Run("key R");
        game.Run("key G");
        // R draws the axe again, and then G swaps the sword back into hand.
        Assert.True(Play.Item("SwordBronze").m_equipped);

        game.Run("config \"3 - Behaviour\" EnableWeapon2 false");
        game.Run("frames 25");
        // Switching Weapon 2 off empties the holster into the grid within 25 frames.
        Assert.True(Play.Item("AxeBronze").m_gridPos.y < 7);
    }

    [Fact]
    public void J18_the_weapon_2_item_is_drawn_on_the_back_only_with_ShowWeapon2OnBody()
    {
        var game = SwordInHandAxeInWeapon2();
        game.Run("give HelmetLeather");
        // The holstered axe is drawn on the back as rightBack while ShowWeapon2OnBody is on, its
        // default.
        Assert.Contains("rightBack AxeBronze", game.Run("show equipped"));
        game.Run("config \"3 - Behaviour\" ShowWeapon2OnBody false");
        Assert.DoesNotContain("rightBack", game.Run("show equipped"));
    }
}
