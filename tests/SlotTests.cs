using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Coins, quick, food, mead and custom slots with their hotkeys, auto-eat and the inventory rules.</summary>
public class SlotTests
{
    private static Inventory Inv => Player.m_localPlayer.GetInventory();

    [Fact]
    public void J12_coins_go_into_the_coin_slot_and_purse_weigh_nothing_and_pay_with_the_purse()
    {
        var game = Play.New();
        game.Run("give Coins 30");
        game.Run("frames 6");
        Assert.Equal(30, Play.ItemAt(6, 7).m_stack);
        Assert.Equal(0f, Inv.GetTotalWeight());
        game.Run("give Coins 990");
        game.Run("frames 6");
        Assert.Equal(999, Play.ItemAt(6, 7).m_stack);
        Assert.Contains("BraneNo.Purse = 21", game.Run("show data"));
        Assert.Equal(1020, Inv.CountItems("$item_coins"));
        Assert.Equal(0f, Inv.GetTotalWeight());

        game.Run("give Coins 479");
        game.Run("frames 6");
        Assert.Contains("Bought", game.Run("buy SwordBronze 1200"));
        game.Run("frames 6");
        Assert.Equal(299, Inv.CountItems("$item_coins"));
        Assert.Equal(299, Play.ItemAt(6, 7).m_stack);
    }

    [Fact]
    public void J13_a_quickslot_key_uses_its_item_or_hands_it_to_the_target_and_switched_off_slots_empty()
    {
        var game = Play.New();
        game.Run("config \"3 - Behaviour\" AutoEquip false");
        game.Run("give CookedMeat 3");
        game.Run("give SwordBronze");
        game.Run("give Resin 5");
        game.Run("inventory open");
        Play.Put(game, "CookedMeat", "SlotQuick1");
        Play.Put(game, "SwordBronze", "SlotQuick2");
        Play.Put(game, "Resin", "SlotQuick3");
        game.Run("inventory close");
        Assert.Contains("foods: Cooked boar meat", game.Run("key Z") + game.Run("show equipped"));
        Assert.Equal(2, Play.Item("CookedMeat").m_stack);
        game.Run("key B");
        Assert.True(Play.Item("SwordBronze").m_equipped);

        game.Run("config \"3 - Behaviour\" QuickslotsUseOnTarget true");
        game.Run("look itemstand");
        game.Run("key Z");
        Assert.Equal(1, Play.Item("CookedMeat").m_stack);
        Assert.Single(Player.m_localPlayer.GetFoods());

        game.Run("config \"1 - Inventory\" QuickslotCount 2");
        game.Run("frames 2");
        Assert.True(Play.Item("Resin").m_gridPos.y < 7);
        game.Run("inventory open");
        Assert.DoesNotContain("SlotQuick3", game.Run("show screen BraneNoPanel"));
    }

    [Fact]
    public void J14_food_and_mead_slot_keys_eat_and_drink_and_each_slot_takes_only_its_kind()
    {
        var game = Play.New();
        game.Run("config \"2 - Hotkeys\" Food1 F");
        game.Run("config \"2 - Hotkeys\" Mead1 M");
        game.Run("give CookedMeat 3");
        game.Run("give MeadHealthMinor 2");
        game.Run("inventory open");
        Play.Put(game, "MeadHealthMinor", "SlotFood1");
        Assert.Contains("This item does not fit into Food 1", game.Run("click SlotFood1"));
        game.Run("click SlotMead1");
        Play.Put(game, "CookedMeat", "SlotMead2");
        Assert.Contains("This item does not fit into Mead 2", game.Run("click SlotMead2"));
        game.Run("click SlotFood1");
        game.Run("inventory close");
        game.Run("key F");
        game.Run("key M");
        string shown = game.Run("show equipped");
        Assert.Contains("foods: Cooked boar meat", shown);
        Assert.Contains("Potion_health_minor", shown);
        Assert.Equal(1, Play.Item("MeadHealthMinor").m_stack);
    }

    [Fact]
    public void A_switched_off_food_slot_sends_its_food_back_to_the_grid()
    {
        var game = Play.New();
        game.Run("give CookedMeat 3");
        game.Run("give Bread 2");
        game.Run("inventory open");
        Play.Put(game, "CookedMeat", "SlotFood1");
        Play.Put(game, "Bread", "SlotFood2");
        game.Run("config \"1 - Inventory\" FoodSlots 1");
        game.Run("frames 2");
        Assert.True(Play.Item("Bread").m_gridPos.y < 7);
        Assert.Equal(new Vector2i(0, 10), Play.Item("CookedMeat").m_gridPos);
    }

    [Fact]
    public void J15_a_custom_slot_takes_its_listed_prefabs_shows_their_name_and_its_key_uses_them()
    {
        var game = Play.New();
        game.Run("config \"1 - Inventory\" CustomSlot1 Wishbone");
        game.Run("config \"2 - Hotkeys\" Custom1 K");
        game.Run("config \"3 - Behaviour\" AutoEquip false");
        game.Run("give Wishbone");
        game.Run("give Demister");
        game.Run("inventory open");
        Play.Put(game, "Demister", "SlotCustom1");
        Assert.Contains("This item does not fit into Custom 1", game.Run("click SlotCustom1"));
        game.Run("drag 8 1");
        Play.Put(game, "Wishbone", "SlotCustom1");
        game.Run("frames 5");
        Assert.Contains("\"Wishbone\"", game.Run("show screen Body"));
        game.Run("inventory close");
        game.Run("key K");
        Assert.True(Play.Item("Wishbone").m_equipped);

        game.Run("config \"1 - Inventory\" CustomSlot2 Demister");
        game.Run("inventory open");
        Assert.Contains("SlotCustom2", game.Run("show screen Body"));
        game.Run("config \"1 - Inventory\" CustomSlot2 \"\"");
        Assert.DoesNotContain("SlotCustom2", game.Run("show screen Body"));
    }

    [Fact]
    public void J19_auto_eat_eats_one_food_a_second_from_food_slots_then_quickslots_but_not_with_the_inventory_open()
    {
        var game = Play.New();
        game.Run("give CookedMeat 3");
        game.Run("give Raspberry 5");
        game.Run("give Bread 2");
        game.Run("inventory open");
        Play.Put(game, "CookedMeat", "SlotFood1");
        Play.Put(game, "Raspberry", "SlotQuick1");
        Play.Put(game, "Bread", "SlotQuick2");
        game.Run("config \"3 - Behaviour\" AutoEat true");
        game.Run("frames 40");
        Assert.Empty(Player.m_localPlayer.GetFoods());
        game.Run("inventory close");
        game.Run("frames 21");
        Assert.Equal(new[] { "$item_cookedmeat" }, Player.m_localPlayer.GetFoods().Select(f => f.m_name));
        game.Run("frames 45");
        Assert.Equal(new[] { "$item_cookedmeat", "$item_raspberries", "$item_bread" }, Player.m_localPlayer.GetFoods().Select(f => f.m_name));

        game.Run("config \"3 - Behaviour\" AutoEatEarly true");
        game.Run("frames 620");
        Assert.Equal(3, Play.Item("Raspberry").m_stack);
    }

    [Fact]
    public void J20_crafting_takes_the_grids_stock_before_a_slots_with_SharedFirstForCrafting()
    {
        var game = Play.New();
        game.Run("give Wood 50");
        game.Run("inventory open");
        Play.Put(game, "Wood", "SlotQuick1");
        game.Run("give Wood 10");
        game.Run("craft HelmetLeather");
        Assert.Equal(50, Play.ItemAt(0, 9).m_stack);
        Assert.Equal(8, Inv.GetAllItems().Single(i => i.m_gridPos.y < 7 && i.m_dropPrefab.name == "Wood").m_stack);

        game.Run("config \"3 - Behaviour\" SharedFirstForCrafting false");
        game.Run("craft HelmetLeather");
        Assert.Equal(48, Play.ItemAt(0, 9).m_stack);
    }

    [Fact]
    public void J21_place_stacks_moves_only_grid_items_the_chest_holds_and_counts_them()
    {
        var game = Play.New();
        game.Run("give SwordBronze");
        game.Run("give Wood 50");
        game.Run("inventory open");
        Play.Put(game, "Wood", "SlotQuick1");
        game.Run("give Wood 20");
        game.Run("give Stone 5");
        game.Run("chest add Wood");
        game.Run("chest add SwordBronze");
        Assert.Contains("Stacked items: 20", game.Run("chest place-stacks"));
        string chest = game.Run("show chest");
        Assert.Contains("Wood x21", chest);
        Assert.Contains("SwordBronze", chest);
        Assert.Equal(50, Play.ItemAt(0, 9).m_stack);
        Assert.True(Play.Item("SwordBronze").m_equipped);
        Assert.Equal(5, Play.Item("Stone").m_stack);
    }

    [Fact]
    public void J21_place_stacks_without_a_message_returns_the_number_moved()
    {
        var game = Play.New();
        game.Run("chest add Wood 30");
        game.Run("give Wood 7");
        Assert.Equal(7, GameHost.Chest.GetInventory().StackAll(Player.m_localPlayer.GetInventory(), false));
    }

    [Fact]
    public void J22_gear_stored_in_another_set_that_may_not_teleport_makes_the_inventory_not_teleportable()
    {
        var game = Play.New();
        game.Run("give CopperOre 5");
        game.Run("inventory open");
        Play.Put(game, "CopperOre", "SlotQuick1");
        game.Run("click SetTab2");
        Assert.DoesNotContain(Inv.GetAllItems(), i => i.m_dropPrefab.name == "CopperOre");
        game.Run("inventory close");
        Assert.Contains("You can't teleport carrying that", game.Run("portal"));
        game.Run("click SetTab1");
        game.Run("inventory open");
        game.Run("click SetTab1");
        Assert.Equal(5, Play.Item("CopperOre").m_stack);
    }

    [Fact]
    public void J30_alt_1_selects_ammo_1_without_using_hotbar_item_1()
    {
        var game = Play.New();
        game.Run("give ArrowWood 20");
        game.Run("give ArrowFlint 20");
        game.Run("equip ArrowWood");
        game.Run("equip ArrowFlint");
        game.Run("give Raspberry 3");
        game.Run("inventory open");
        game.Run($"drag {Play.Item("Raspberry").m_gridPos.x + 1} {Play.Item("Raspberry").m_gridPos.y + 1}");
        game.Run("drag 1 1");
        game.Run("inventory close");
        game.Run("key LeftAlt+Alpha1");
        Assert.True(Play.Item("ArrowWood").m_equipped);
        Assert.Empty(Player.m_localPlayer.GetFoods());
        game.Run("key Alpha1");
        Assert.Single(Player.m_localPlayer.GetFoods());
    }
}
