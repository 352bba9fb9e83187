/*
 * Checks the panel's slot kinds through Session commands: coins with their overflow purse,
 * quickslots and their keys, food, mead and custom slots, auto-eat, crafting and chest stacking,
 * and portal and ammo-key rules. Items reach a slot through Play.Put, which lifts the first grid
 * copy and clicks a named panel slot. The tests then check the fixed positions that slot maps to
 * in rows 7 and up. Many assertions follow a "frames" run, because moving coins, eating and panel
 * redraws happen on later frames, not within the command that triggers them. Where a test changes
 * a shared world or player state outside the settings, it switches it back in finally.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Coins, quick, food, mead and custom slots with their hotkeys, auto-eat and the inventory rules.</summary>
public class SlotTests
{
    /// <summary>
    /// Looked up on each use, so it always reaches the current local player's inventory.
    /// </summary>
    private static Inventory Inv => Player.m_localPlayer.GetInventory();

    [Fact]
    public void J12_coins_go_into_the_coin_slot_and_purse_weigh_nothing_and_pay_with_the_purse()
    {
        var game = Play.New();
        game.Run("give Coins 30");
        // Moving the coins into the slot at (6,7) happens on a later frame, hence the wait.
        game.Run("frames 6");
        Assert.Equal(30, Play.ItemAt(6, 7).m_stack);
        Assert.Equal(0f, Inv.GetTotalWeight());
        game.Run("give Coins 990");
        game.Run("frames 6");
        // 30 + 990 = 1020 coins: the slot caps at 999 and the other 21 go to the purse, stored as
        // data.
        Assert.Equal(999, Play.ItemAt(6, 7).m_stack);
        Assert.Contains("BraneNo.Purse = 21", game.Run("show data"));
        // CountItems includes the purse, so the total stays 1020 while neither slot nor purse
        // weighs anything.
        Assert.Equal(1020, Inv.CountItems("$item_coins"));
        Assert.Equal(0f, Inv.GetTotalWeight());

        game.Run("give Coins 479");
        game.Run("frames 6");
        // 1020 + 479 = 1499 is one short of 1500, so this buy is refused and no coins are taken.
        Assert.Contains("Not enough coins", game.Run("buy SwordBronze 1500"));
        Assert.Equal(1499, Inv.CountItems("$item_coins"));
        Assert.Contains("Bought", game.Run("buy SwordBronze 1200"));
        game.Run("frames 6");
        // Paying 1200 of 1499 leaves 299, which fits in the slot, so the purse is emptied first or
        // has nothing left over.
        Assert.Equal(299, Inv.CountItems("$item_coins"));
        Assert.Equal(299, Play.ItemAt(6, 7).m_stack);
    }

    [Fact]
    public void J13_a_quickslot_key_uses_its_item_or_hands_it_to_the_target_and_switched_off_slots_leave_the_panel()
    {
        var game = Play.New();
        // AutoEquip is off so the sword stays in its quickslot and is worn only by its key.
        game.Run("config \"3 - Behaviour\" AutoEquip false");
        game.Run("give CookedMeat 3");
        game.Run("give SwordBronze");
        game.Run("inventory open");
        Play.Put(game, "CookedMeat", "SlotQuick1");
        Play.Put(game, "SwordBronze", "SlotQuick2");
        game.Run("inventory close");
        // The output of both commands is joined because the eaten food shows up in the equipped
        // listing, not in the key's own reply.
        Assert.Contains("foods: Cooked boar meat", game.Run("key Z") + game.Run("show equipped"));
        Assert.Equal(2, Play.Item("CookedMeat").m_stack);
        game.Run("key B");
        Assert.True(Play.Item("SwordBronze").m_equipped);

        game.Run("config \"3 - Behaviour\" QuickslotsUseOnTarget true");
        game.Run("look itemstand");
        game.Run("key Z");
        // With QuickslotsUseOnTarget on and an item stand in view, Z hands one meat to the stand:
        // the stack drops 2 → 1 while only one food is eaten.
        Assert.Equal(1, Play.Item("CookedMeat").m_stack);
        Assert.Single(Player.m_localPlayer.GetFoods());

        game.Run("config \"1 - Inventory\" QuickslotCount 2");
        game.Run("inventory open");
        // Lowering QuickslotCount to 2 removes the third quickslot from the panel.
        Assert.DoesNotContain("SlotQuick3", game.Run("show screen BraneNoPanel"));
    }

    [Fact]
    public void J13_slot_keys_do_nothing_while_the_chat_has_focus()
    {
        var game = Play.New();
        game.Run("give CookedMeat 3");
        game.Run("inventory open");
        Play.Put(game, "CookedMeat", "SlotQuick1");
        game.Run("inventory close");
        game.Run("state chat on");
        // The finally releases chat focus even when the key throws, so later tests aren't left
        // with a focused chat.
        try { game.Run("key Z"); }
        finally { game.Run("state chat off"); }
        Assert.Empty(Player.m_localPlayer.GetFoods());
        game.Run("key Z");
        Assert.Single(Player.m_localPlayer.GetFoods());
    }

    [Fact]
    public void J14_food_goes_into_a_food_slot_and_mead_into_a_mead_slot()
    {
        var game = Play.New();
        game.Run("give CookedMeat 3");
        game.Run("give MeadHealthMinor 2");
        game.Run("inventory open");
        Play.Put(game, "CookedMeat", "SlotFood1");
        Play.Put(game, "MeadHealthMinor", "SlotMead1");
        // Food slot 1 maps to (0,10) and mead slot 1 to (3,10).
        Assert.Equal(new Vector2i(0, 10), Play.Item("CookedMeat").m_gridPos);
        Assert.Equal(new Vector2i(3, 10), Play.Item("MeadHealthMinor").m_gridPos);
    }

    [Fact]
    public void J15_a_custom_slot_takes_its_listed_prefabs_and_shows_as_its_list_is_set()
    {
        var game = Play.New();
        game.Run("config \"1 - Inventory\" CustomSlot1 Wishbone");
        game.Run("config \"3 - Behaviour\" AutoEquip false");
        game.Run("give Wishbone");
        game.Run("inventory open");
        Play.Put(game, "Wishbone", "SlotCustom1");
        // Custom slot 1 sits at (0,11); AutoEquip is off so the Wishbone isn't worn into its
        // utility slot instead.
        Assert.Equal(new Vector2i(0, 11), Play.Item("Wishbone").m_gridPos);

        game.Run("config \"1 - Inventory\" CustomSlot2 Demister");
        game.Run("inventory open");
        Assert.Contains("SlotCustom2", game.Run("show screen Body"));
        // An empty list hides the slot again without reopening the inventory.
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
        // With the inventory open, 40 frames pass without any meal.
        game.Run("frames 40");
        Assert.Empty(Player.m_localPlayer.GetFoods());
        game.Run("inventory close");
        // Steps to the first meal, then checks that nothing more is eaten within the second after it.
        for (int i = 0; i < 21 && Player.m_localPlayer.GetFoods().Count == 0; i++) game.Run("frames 1");
        // The first meal comes from the food slot before either quickslot.
        Assert.Equal(new[] { "$item_cookedmeat" }, Player.m_localPlayer.GetFoods().Select(f => f.m_name));
        game.Run("frames 19");
        // Nothing more is eaten within the second that follows the first meal.
        Assert.Equal(new[] { "$item_cookedmeat" }, Player.m_localPlayer.GetFoods().Select(f => f.m_name));
        game.Run("frames 45");
        // Quickslot 1 is eaten before quickslot 2 once the food slot's meat is already active.
        Assert.Equal(new[] { "$item_cookedmeat", "$item_raspberries", "$item_bread" }, Player.m_localPlayer.GetFoods().Select(f => f.m_name));

        game.Run("config \"3 - Behaviour\" AutoEatEarly true");
        game.Run("frames 620");
        // With AutoEatEarly, a second raspberry is eaten before the first runs out: 5 − 2 = 3
        // left.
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
        // The helmet takes 2 wood: with the default setting it comes from the 10 in the grid (10 →
        // 8), and the 50 in the quickslot stay put.
        Assert.Equal(50, Play.ItemAt(0, 9).m_stack);
        Assert.Equal(8, Inv.GetAllItems().Single(i => i.m_gridPos.y < 7 && i.m_dropPrefab.name == "Wood").m_stack);

        game.Run("config \"3 - Behaviour\" SharedFirstForCrafting false");
        game.Run("craft HelmetLeather");
        // With the setting off, the next craft draws on the slot's stack instead: 50 → 48.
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
        // Only the 20 grid wood is moved, because the 50 in the quickslot belong to a slot; the
        // worn sword stays worn, and stone stays because the chest holds none.
        Assert.Contains("Stacked items: 20", game.Run("chest place-stacks"));
        string chest = game.Run("show chest");
        // The chest's single Wood plus the 20 moved gives 21.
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
        // Called with its message off, StackAll still returns how many items it moved: all 7.
        Assert.Equal(7, GameHost.Chest.GetInventory().StackAll(Player.m_localPlayer.GetInventory(), false));
    }

    [Fact]
    public void J22_gear_stored_in_another_set_that_may_not_teleport_blocks_the_portal_unless_the_world_lets_all_items_through()
    {
        var game = Play.New();
        game.Run("give CopperOre 5");
        game.Run("inventory open");
        Play.Put(game, "CopperOre", "SlotQuick1");
        // Switching to set 2 stores the ore with set 1, out of the inventory.
        game.Run("click SetTab2");
        Assert.DoesNotContain(Inv.GetAllItems(), i => i.m_dropPrefab.name == "CopperOre");
        game.Run("inventory close");
        // Stored gear counts for the teleport check, so the ore still blocks the portal.
        Assert.Contains("You can't teleport carrying that", game.Run("portal"));
        game.Run("world key TeleportAll on");
        // The world key is switched off in finally so later tests meet the default teleport rule.
        try { Assert.Contains("Teleported", game.Run("portal")); }
        finally { game.Run("world key TeleportAll off"); }
        game.Run("inventory open");
        game.Run("click SetTab1");
        // Returning to set 1 brings all 5 ore back.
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
        // Drops the raspberries into cell (0,0), the item that hotbar key 1 uses.
        game.Run("drag 1 1");
        game.Run("inventory close");
        game.Run("key LeftAlt+Alpha1");
        // Alt+1 selects ammo 1 and must not also use hotbar item 1, so no food is eaten.
        Assert.True(Play.Item("ArrowWood").m_equipped);
        Assert.Empty(Player.m_localPlayer.GetFoods());
        game.Run("key Alpha1");
        Assert.Single(Player.m_localPlayer.GetFoods());
    }
}
