/*
 * Runs the game through Play sessions and checks the HUD bars for quickslots, food and mead, the
 * editor that places them, the ammo strip above a worn bow and the hotkey buttons. Each test
 * drives the game with text commands, then reads the screen dump or the config entries it changed.
 * Settings changed in a session stay in force for its later steps, so the steps within a test
 * depend on their order.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>HUD bars, their editor, the bow ammo overlay and hotkey rebinding.</summary>
public class HudTests
{
    /// <summary>
    /// Casts straight to RectTransform, so the named object must be a UI element on screen; it is
    /// found through Play.OnScreen.
    /// </summary>
    private static RectTransform Rect(string name) => (RectTransform)Play.OnScreen(name).transform;

    [Fact]
    public void J26_the_hud_bars_show_the_occupied_slots_with_amounts_and_keys_and_follow_their_settings()
    {
        var game = Play.New();
        game.Run("give CookedMeat 5");
        game.Run("give Raspberry 3");
        game.Run("give MeadHealthMinor 2");
        game.Run("give Bread 2");
        game.Run("inventory open");
        Play.Put(game, "CookedMeat", "SlotQuick1");
        Play.Put(game, "Bread", "SlotQuick2");
        Play.Put(game, "Raspberry", "SlotFood1");
        Play.Put(game, "MeadHealthMinor", "SlotMead1");
        // While the inventory is open the quickslot bar is kept off the HUD; it appears only after
        // closing.
        Assert.DoesNotContain("BraneNoQuickslotsBar", game.Run("show screen hudroot"));
        game.Run("inventory close");
        string hud = game.Run("show screen hudroot");
        // Only filled slots get a cell on the bars: two quickslots are filled, so Quickslots3 must
        // be absent, while the first cell shows the meat's amount 5 and the key Z.
        foreach (string part in new[] { "BraneNoQuickslotsBar", "Quickslots1", "amount \"5\"", "Text \"Z\"", "Quickslots2", "Text \"B\"", "BraneNoFoodBar", "Food1", "BraneNoMeadBar", "Mead1" })
            Assert.Contains(part, hud);
        Assert.DoesNotContain("Quickslots3", hud);

        game.Run("config \"4 - UI\" QuickslotBarX 100");
        game.Run("config \"4 - UI\" QuickslotBarY 50");
        game.Run("config \"4 - UI\" QuickslotBarScale 1.5");
        game.Run("config \"4 - UI\" QuickslotBarVertical true");
        // Settings apply at once: X 100 and Y 50 become the anchored position, and scale 1.5 the
        // local scale.
        Assert.Equal(new Vector2(100, 50), Rect("BraneNoQuickslotsBar").anchoredPosition);
        Assert.Equal(1.5f, Rect("BraneNoQuickslotsBar").localScale.x);
        // Vertical layout puts the cells in one column, so both share an x and the second sits
        // below the first.
        Assert.Equal(Rect("Quickslots1").anchoredPosition.x, Rect("Quickslots2").anchoredPosition.x);
        Assert.True(Rect("Quickslots1").anchoredPosition.y > Rect("Quickslots2").anchoredPosition.y);

        game.Run("config \"4 - UI\" ShowQuickslotBar false");
        Assert.DoesNotContain("BraneNoQuickslotsBar", game.Run("show screen hudroot"));
    }

    [Fact]
    public void J27_the_bar_editor_sets_position_size_and_layout_and_previews_every_cell()
    {
        var game = Play.New();
        game.Run("inventory open");
        game.Run("click Settings");
        // The editor previews all eight quickslot cells, though none holds an item.
        Assert.Contains("Quickslots8", game.Run("show screen BraneNoQuickslotsBar"));
        game.Run("slide \"Slider Left / right\" 300");
        game.Run("click COLUMN");
        // The slider value 300 is stored as X 300, and COLUMN switches the bar to vertical.
        Assert.Contains("QuickslotBarX = 300", game.Run("config \"4 - UI\" QuickslotBarX"));
        Assert.Contains("QuickslotBarVertical = true", game.Run("config \"4 - UI\" QuickslotBarVertical"));
        game.Run("click FOOD");
        // The size slider works in percent: 150 is stored as scale 1.5.
        game.Run("slide \"Slider Size\" 150");
        Assert.Contains("FoodBarScale = 1.5", game.Run("config \"4 - UI\" FoodBarScale"));
        game.Run("click RESET");
        Assert.Contains("FoodBarScale = 0.75", game.Run("config \"4 - UI\" FoodBarScale"));
        // A smaller HUD narrows the sliders; the food bar's -700 is not clamped into the mead bar.
        var hud = (RectTransform)Hud.instance.m_rootObject.transform;
        // The HUD root is narrowed to 1000 wide; finally restores 1920, so later tests see the
        // full width even if the assertion fails.
        hud.sizeDelta = new Vector2(1000, 1080);
        try
        {
            game.Run("click MEAD");
            Assert.Contains("MeadBarX = 380", game.Run("config \"4 - UI\" MeadBarX"));
        }
        finally { hud.sizeDelta = new Vector2(1920, 1080); }
        game.Run("click DONE");
        // DONE closes the editor, so its position panel leaves the screen.
        Assert.DoesNotContain("BraneNoBarPosition", game.Run("show screen"));
    }

    [Fact]
    public void J28_matching_ammo_stacks_show_above_a_worn_bow_with_the_one_in_use_marked()
    {
        var game = Play.New();
        game.Run("give Bow");
        game.Run("give ArrowWood 20");
        game.Run("give ArrowFlint 30");
        // Flint is equipped first, then wood, which leaves wood as the arrows in use.
        game.Run("equip ArrowFlint");
        game.Run("equip ArrowWood");
        string strip = game.Run("show screen BraneNoBowAmmo");
        // The stack in use is drawn untinted and the other with a tint; each label pairs the item
        // name with its count.
        Assert.Contains("[image ArrowWood_icon]", strip);
        Assert.Contains("\"Wood arrow  20\"", strip);
        Assert.Contains("[image ArrowFlint_icon #FFFFFF8C]", strip);
        Assert.Contains("\"Flint arrow  30\"", strip);
        game.Run("config \"4 - UI\" ShowBowAmmo false");
        Assert.DoesNotContain("BraneNoBowAmmo", game.Run("show screen hudroot"));
    }

    [Fact]
    public void J29_a_key_button_takes_the_next_combination_escape_cancels_delete_clears_and_a_taken_key_moves()
    {
        var game = Play.New();
        game.Run("inventory open");
        // Clicking a key button makes it wait, shown as "...", for the next key combination.
        game.Run("click \"KeyQuickslot 1\"");
        Assert.Contains("\"...\"", game.Run("show screen \"KeyQuickslot 1\""));
        game.Run("key LeftAlt+Q");
        // The button shows Alt+Q while the config stores the key with its modifier as Q + LeftAlt.
        Assert.Contains("\"Alt+Q\"", game.Run("show screen \"KeyQuickslot 1\""));
        Assert.Contains("Quickslot1 = Q + LeftAlt", game.Run("config \"2 - Hotkeys\" Quickslot1"));

        game.Run("click \"KeyQuickslot 2\"");
        // Escape cancels the wait and leaves Quickslot2 at B.
        game.Run("key Escape");
        Assert.Contains("Quickslot2 = B", game.Run("config \"2 - Hotkeys\" Quickslot2"));
        game.Run("click \"KeyQuickslot 2\"");
        // Giving Alt+Q to Quickslot2 takes it from Quickslot1, which is left with no key.
        Assert.Contains("Alt+Q was removed from Quickslot1", game.Run("key LeftAlt+Q"));
        Assert.Contains("Quickslot1 = ", game.Run("config \"2 - Hotkeys\" Quickslot1"));
        Assert.DoesNotContain("Quickslot1 = Q", game.Run("config \"2 - Hotkeys\" Quickslot1"));
        game.Run("click \"KeyQuickslot 2\"");
        // Delete clears the binding, shown as a dash.
        game.Run("key Delete");
        Assert.Contains("\"–\"", game.Run("show screen \"KeyQuickslot 2\""));
    }
}
