/*
 * Checks the inventory screen with Gearhold: items land only in the seven grid rows, the panel
 * sits between the player grid and crafting, and its slots take, refuse, wear and give back items.
 * As the asserted positions show, worn armour sits from row index 7, ammo in row 8, quickslots in
 * row 9 and food in row 10. A last test moves panel parts through a layout file read from the
 * config folder.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The slot band and the Gearhold panel on the inventory screen.</summary>
public class PanelTests
{
    [Fact]
    public void J3_items_land_only_in_the_grid_and_the_grid_view_draws_only_its_rows()
    {
        var game = Play.New();
        // 55 stacks of 50 wood plus the stone fill 56 cells, which is 7 rows of 8, so the resin
        // then has no room.
        for (int i = 0; i < 55; i++) game.Run("give Wood 50");
        Assert.DoesNotContain("not picked up", game.Run("give Stone 10"));
        string refused = game.Run("give Resin 5");
        Assert.Contains("not picked up: Resin", refused);
        Assert.Contains("Your inventory is full", refused);
        // Nothing is placed in rows from index 7, which belong to gear.
        Assert.DoesNotContain(Player.m_localPlayer.GetInventory().GetAllItems(), i => i.m_gridPos.y >= 7);

        game.Run("inventory open");
        // Only active cell elements are counted: 7 rows of 8, none for the hidden rows.
        Assert.Equal(7 * 8, InventoryGui.instance.m_playerGrid.GetComponentsInChildren<InventoryElement>(false).Length);
    }

    [Fact]
    public void J4_the_panel_shows_between_the_columns_with_its_slots_tabs_keys_and_sheet()
    {
        var game = Play.New();
        // Names the first custom slot, so its label reads "Wishbone".
        game.Run("config \"1 - Inventory\" CustomSlot1 Wishbone");
        game.Run("inventory open");
        game.Run("frames 5");
        string screen = game.Run("show screen BraneNoPanel");
        foreach (string part in new[]
        {
            "\"ELLENOR'S GEARHOLD\"", "\"INVENTORY · LOADOUTS · QUICKSLOTS\"", "SetTab1 [button, not clickable]", "SetTab2 [button]",
            "SlotHelmet", "\"Head\"", "SlotChest", "SlotLegs", "SlotShoulder", "\"Cape\"", "SlotShield", "SlotTrinket", "\"Trinket 1\"",
            "SlotUtility", "\"Utility 1\"", "SlotFood1", "SlotMead3", "\"WEAPON 2\"", "SlotHolster", "SlotQuick8", "SlotCustom1", "\"Wishbone\"",
            "SlotCoins", "\"YOUR VIKING\"", "SheetView", "\"Armor", "KeyQuickslot 1 [button]", "\"Z\"", "Settings",
        })
            Assert.Contains(part, screen);
        Assert.Contains("AmmoToggle [button]", screen);

        var corners = new Vector3[4];
        // Corner 0 is bottom-left and corner 2 top-right; the panel's left edge must lie right of
        // the player grid and its right edge left of crafting.
        float Edge(string name, int corner) { ((RectTransform)Play.OnScreen(name).transform).GetWorldCorners(corners); return corners[corner].x; }
        Assert.True(Edge("BraneNoPanel", 0) >= Edge("Player", 2) && Edge("BraneNoPanel", 2) <= Edge("Crafting", 0));

        game.Run("config \"4 - UI\" ShowPanel false");
        Assert.DoesNotContain("BraneNoPanel", game.Run("show screen"));
        game.Run("config \"4 - UI\" ShowPanel true");
        game.Run("inventory close");
        // Even with ShowPanel back on, the panel is gone once the inventory closes.
        Assert.DoesNotContain("BraneNoPanel", game.Run("show screen"));
    }

    [Fact]
    public void J5_an_item_dropped_on_a_slot_that_takes_it_moves_there_and_is_worn_else_it_is_refused()
    {
        var game = Play.New();
        game.Run("give HelmetLeather");
        game.Run("give HelmetBronze");
        game.Run("give BeltStrength");
        // AutoEquip is turned off before the wishbone arrives, so only the drop on SlotUtility can
        // equip it.
        game.Run("config \"3 - Behaviour\" AutoEquip false");
        game.Run("give Wishbone");
        game.Run("inventory open");
        ItemDrop.ItemData bronze = Play.Item("HelmetBronze");
        // Drag takes cell numbers counted from 1, hence the +1 on the grid position.
        game.Run($"drag {bronze.m_gridPos.x + 1} {bronze.m_gridPos.y + 1}");
        game.Run("click SlotHelmet");
        // The bronze helmet moves to (0,7), the first row past the grid, and is worn.
        Assert.Equal(new Vector2i(0, 7), bronze.m_gridPos);
        Assert.True(Player.m_localPlayer.IsItemEquiped(bronze));

        ItemDrop.ItemData wishbone = Play.Item("Wishbone");
        game.Run($"drag {wishbone.m_gridPos.x + 1} {wishbone.m_gridPos.y + 1}");
        game.Run("click SlotUtility");
        Assert.True(Player.m_localPlayer.IsItemEquiped(wishbone));

        ItemDrop.ItemData leather = Play.Item("HelmetLeather");
        Vector2i before = leather.m_gridPos;
        game.Run($"drag {before.x + 1} {before.y + 1}");
        // A helmet dropped on the chest slot is refused with a message and stays where it was, not
        // worn.
        Assert.Contains("This item does not fit into Chest", game.Run("click SlotChest"));
        Assert.Equal(before, leather.m_gridPos);
        Assert.False(leather.m_equipped);
    }

    [Fact]
    public void J6_an_empty_hand_takes_worn_armour_out_into_the_grid_or_lifts_a_quickslot_item()
    {
        var game = Play.New();
        game.Run("give HelmetLeather");
        game.Run("give CookedMeat 3");
        game.Run("inventory open");
        // The helmet was worn into (0,7) on arrival; clicking its slot with an empty hand takes it
        // back into the grid.
        ItemDrop.ItemData helmet = Play.ItemAt(0, 7);
        game.Run("click SlotHelmet");
        Assert.False(helmet.m_equipped);
        Assert.True(helmet.m_gridPos.y < 7);

        game.Run("drag 1 7");
        game.Run("click SlotQuick1");
        // The meat put in SlotQuick1 sits at (0,9); a click lifts it, and drag 4 3 sets it down at
        // (3,2).
        ItemDrop.ItemData meat = Play.ItemAt(0, 9);
        Assert.Equal("CookedMeat", meat.m_dropPrefab.name);
        game.Run("click SlotQuick1");
        game.Run("drag 4 3");
        Assert.Equal(new Vector2i(3, 2), meat.m_gridPos);

        game.Run($"drag {helmet.m_gridPos.x + 1} {helmet.m_gridPos.y + 1}");
        game.Run("click SlotHelmet");
        // 55 wood stacks plus the meat fill all 56 grid cells, so taking the helmet out fails and
        // it stays worn at (0,7).
        for (int i = 0; i < 55; i++) game.Run("give Wood 50");
        Assert.Contains("Your inventory is full", game.Run("click SlotHelmet"));
        Assert.True(helmet.m_equipped);
        Assert.Equal(new Vector2i(0, 7), helmet.m_gridPos);
    }

    [Fact]
    public void J7_a_right_click_on_a_food_slot_eats_and_hovering_a_slot_shows_the_item_tooltip()
    {
        var game = Play.New();
        game.Run("give CookedMeat 5");
        game.Run("inventory open");
        game.Run("drag 1 7");
        game.Run("click SlotFood1");
        string shown = game.Run("click SlotFood1 right") + game.Run("show equipped") + game.Run("show screen SlotFood1");
        Assert.Contains("foods: Cooked boar meat", shown);
        // A right click eats one: the stack at (0,10) drops from 5 to 4.
        Assert.Equal(4, Play.ItemAt(0, 10).m_stack);
        Assert.Contains("tooltip: Cooked boar meat", shown);
    }

    [Fact]
    public void J8_equipping_files_gear_into_its_slot_and_unequipping_armour_sends_it_back_to_the_grid()
    {
        var game = Play.New();
        game.Run("config \"3 - Behaviour\" AutoEquip false");
        game.Run("give HelmetLeather");
        game.Run("give ArrowWood 20");
        game.Run("give ArrowFlint 20");
        ItemDrop.ItemData helmet = Play.Item("HelmetLeather");
        // Equipping files the helmet into (0,7), and unequipping moves it back into the grid.
        game.Run("equip HelmetLeather");
        Assert.Equal(new Vector2i(0, 7), helmet.m_gridPos);
        game.Run("unequip HelmetLeather");
        Assert.True(helmet.m_gridPos.y < 7);

        game.Run("equip ArrowWood");
        game.Run("equip ArrowFlint");
        // Arrows take ammo cells in equip order: wood at (1,8), then flint at (2,8).
        Assert.Equal("ArrowWood", Play.ItemAt(1, 8).m_dropPrefab.name);
        Assert.Equal("ArrowFlint", Play.ItemAt(2, 8).m_dropPrefab.name);
    }

    [Fact]
    public void J42_a_layout_file_moves_parts_on_the_next_panel_build_keeping_what_it_leaves_out_or_cannot_read()
    {
        var game = Play.New();
        // The entries are keyed Kopf, Beine and Brust; the last holds a value that is no number.
        File.WriteAllText(Path.Combine(Play.ConfigPath, "BraneNo.layout.json"),
            "{ \"Kopf\": { \"x\": 120, \"y\": 300 }, \"Beine\": { \"x\": 90 }, \"Brust\": { \"x\": 1.2.3 } }");
        // The file is deleted in finally, so later tests do not read it.
        try
        {
            // relog builds the panel again with the file read, and the unreadable entry brings the
            // ignored message.
            Assert.Contains("Gearhold: layout file ignored", game.Run("relog") + game.Run("inventory open"));
            // y in the file counts downward: 300 becomes -300.
            Assert.Equal(new Vector2(120, -300), ((RectTransform)Play.OnScreen("SlotHelmet").transform).anchoredPosition);
            // Beine sets only x, so y keeps the value it has without the file.
            Assert.Equal(new Vector2(90, -354), ((RectTransform)Play.OnScreen("SlotLegs").transform).anchoredPosition);
            // The chest keeps its position, since its entry could not be read.
            Assert.Equal(new Vector2(58, -266), ((RectTransform)Play.OnScreen("SlotChest").transform).anchoredPosition);
        }
        finally { File.Delete(Path.Combine(Play.ConfigPath, "BraneNo.layout.json")); }
    }
}
