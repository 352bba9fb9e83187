/*
 * Drives the example game through its Session commands to check equipment sets: switching by
 * hotkey and tab, the refusals, recovery of damaged or interrupted set data at spawn, the grave,
 * relog, grid height and unloading. Each test starts from Play.New, which resets only the plug-in
 * settings in the one shared world. Anything else a test changes, such as a prefab, another mod's
 * patch or the loaded plug-in, is put back in a finally block. State is read both from command
 * output and straight from the local player's inventory. Rows 7 and up are treated as the panel's
 * slots and lower rows as the ordinary grid.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

/// <summary>Equipment sets, save and load, the grave, keeping the grid height, unloading.</summary>
public class SetTests
{
    /// <summary>
    /// A property rather than a cached field, so each use reaches whatever the current local player
    /// is.
    /// </summary>
    private static Inventory Inv => Player.m_localPlayer.GetInventory();

    [Fact]
    public void J23_set_keys_and_tabs_store_the_leaving_set_and_bring_back_the_arriving_one()
    {
        var game = Play.New();
        game.Run("config \"2 - Hotkeys\" Set1 F1");
        game.Run("config \"2 - Hotkeys\" Set2 F2");
        game.Run("config \"2 - Hotkeys\" NextSet F3");
        game.Run("give HelmetLeather");
        game.Run("give CookedMeat 5");
        game.Run("inventory open");
        Play.Put(game, "CookedMeat", "SlotQuick1");
        game.Run("inventory close");

        Assert.Contains("Set 2 active", game.Run("key F2"));
        // Leaving set 1 stores it under the zero-based key index 0; set 3 is index 2 in the same
        // way.
        Assert.Contains("BraneNo.Set.0 = ", game.Run("show data"));
        // Set 2 starts empty, so after the switch no item may remain in the panel rows.
        Assert.DoesNotContain(Inv.GetAllItems(), i => i.m_gridPos.y >= 7);
        Assert.Contains("Set 1 active", game.Run("key F1"));
        // Coming back to set 1 re-wears the helmet in its slot at (0,7) and returns the meat to
        // (0,9), where Play.Put placed it.
        Assert.True(Play.ItemAt(0, 7).m_equipped);
        Assert.Equal("CookedMeat", Play.ItemAt(0, 9).m_dropPrefab.name);

        // From set 1 the NextSet key runs 2, 3 and then wraps to 1, which pins the count of sets
        // at three.
        foreach (int set in new[] { 2, 3, 1 })
            Assert.Contains($"Set {set} active", game.Run("key F3"));

        game.Run("inventory open");
        game.Run("click SetTab2");
        // The tab of the active set is drawn as a button that can't be clicked.
        Assert.Contains("SetTab2 [button, not clickable]", game.Run("show screen BraneNoPanel"));
        Assert.Contains("a=1;", game.Run("show data"));
    }

    [Fact]
    public void J23_a_set_switch_is_refused_while_swimming_attacking_an_action_is_queued_or_an_item_is_held()
    {
        var game = Play.New();
        game.Run("config \"2 - Hotkeys\" Set2 F2");
        // Each state is switched off before the next is tried, so every key press meets exactly
        // one refusal reason.
        foreach (var (state, refusal) in new[] { ("swimming", "Can't switch sets while swimming"), ("attacking", "Can't switch sets while attacking"),
            ("queued", "Wait until your gear is equipped") })
        {
            game.Run($"state {state} on");
            Assert.Contains(refusal, game.Run("key F2"));
            game.Run($"state {state} off");
        }
        game.Run("give Wood 5");
        game.Run("inventory open");
        // Drag coordinates are one-based, as Play.Put's +1 shows, so this lifts cell (0,6); the
        // second drag sets it down, and only then does the tab switch go through.
        game.Run("drag 1 7");
        Assert.Contains("Put down the item you are holding first", game.Run("click SetTab2"));
        game.Run("drag 1 7");
        Assert.Contains("Set 2 active", game.Run("click SetTab2"));
    }

    [Fact]
    public void J24_on_spawn_journals_and_damaged_sets_are_set_aside_orphans_move_and_dormant_items_return()
    {
        var game = Play.New();
        var journal = new ZPackage();
        // Builds a journal record by hand; finding one at spawn is treated as an interrupted
        // switch, and the test expects the key to be gone afterwards.
        journal.Write(1); journal.Write(0); journal.Write(1);
        journal.Write("1:1:1:0:200"); journal.Write(""); journal.Write(""); journal.Write("");
        game.Run("data set BraneNo.Journal " + journal.GetBase64());
        // Unreadable data under index 2 is reported as set 3 and moved under a Quarantine key
        // instead of being kept.
        game.Run("data set BraneNo.Set.2 not-a-package");
        game.Run("give Wood 10");
        // Places an item in a panel row that no slot claims; the spawn has to move it back into
        // the grid.
        Inv.GetAllItems()[0].m_gridPos = new Vector2i(0, 7);
        string spawned = game.Run("relog");
        Assert.Contains("an interrupted set switch was found", spawned);
        Assert.Contains("set 3 is damaged and was put aside", spawned);
        string data = game.Run("show data");
        Assert.Contains("BraneNo.Quarantine.", data);
        Assert.DoesNotContain("BraneNo.Journal", data);
        Assert.DoesNotContain("BraneNo.Set.2", data);
        Assert.True(Inv.GetAllItems()[0].m_gridPos.y < 7);

        game.Run("config \"2 - Hotkeys\" Set1 F1");
        game.Run("config \"2 - Hotkeys\" Set2 F2");
        game.Run("give Wishbone");
        Vector2i utility = Play.Item("Wishbone").m_gridPos;
        // The Wishbone is worn in set 1; switching to set 2 stores it, then its prefab leaves the
        // game so set 1 can't be rebuilt with it.
        game.Run("key F2");
        game.Run("prefab remove Wishbone");
        try
        {
            game.Run("key F1");
            // The item stays dormant in the stored set: its slot remains empty, and after a few
            // frames the panel counts one waiting item.
            Assert.Null(Play.ItemAt(utility.x, utility.y));
            game.Run("inventory open");
            game.Run("frames 6");
            Assert.Contains("1 items of this set wait for their mod to return", game.Run("show screen BraneNoPanel"));
        }
        finally { game.Run("prefab add Wishbone"); }
        game.Run("frames 6");
        Assert.DoesNotContain("wait for their mod", game.Run("show screen BraneNoPanel"));
        game.Run("relog");
        // Only a relog brings the dormant item back into its old slot.
        Assert.Equal("Wishbone", Play.ItemAt(utility.x, utility.y).m_dropPrefab.name);
    }

    [Fact]
    public void J25_the_grave_keeps_the_set_of_death_and_gives_the_gear_back_into_its_slots()
    {
        var game = Play.New();
        game.Run("config \"2 - Hotkeys\" Set1 F1");
        game.Run("config \"2 - Hotkeys\" Set2 F2");
        game.Run("key F2");
        game.Run("give HelmetLeather");
        game.Run("give Wood 10");
        game.Run("die");
        Assert.Empty(Inv.GetAllItems());
        // The newest tombstone records set 2, the set that was active at death.
        Assert.Equal(2, Object.FindObjectsOfType<TombStone>().Last().GetComponent<ZNetView>().GetZDO().GetInt("BraneNo.Set"));
        game.Run("key F1");

        game.Run("give Stone 5");
        game.Run("inventory open");
        game.Run("drag 1 7");
        // With set 1 active and an item held, the grave refuses to switch to set 2, and its
        // container stays open.
        string refused = game.Run("grave");
        Assert.Contains("This gear belongs to set 2", refused);
        Assert.True(InventoryGui.instance.IsContainerOpen());
        game.Run("drag 1 7");
        game.Run("inventory close");

        // With nothing held, the grave switches to set 2 by itself, re-wears the helmet and puts
        // all 10 wood back into the grid.
        Assert.Contains("Set 2 active", game.Run("grave"));
        Assert.True(Play.ItemAt(0, 7).m_equipped);
        Assert.Contains(Inv.GetAllItems(), i => i.m_dropPrefab.name == "Wood" && i.m_stack == 10 && i.m_gridPos.y < 7);
    }

    [Fact]
    public void J49_a_relog_keeps_rows_slots_sets_and_state_and_the_mod_waits_for_the_spawn()
    {
        var game = Play.New();
        game.Run("config \"1 - Inventory\" ExtraGridRows 5");
        game.Run("config \"2 - Hotkeys\" Set2 F2");
        game.Run("give HelmetLeather");
        game.Run("key F2");
        game.Run("give HelmetBronze");
        game.Run("give CookedMeat 2");
        string data = game.Run("show data"), inventory = game.Run("show inventory");
        game.Run("relog");
        // A relog has to reproduce the stored data and the inventory text exactly.
        Assert.Equal(data, game.Run("show data"));
        Assert.Equal(inventory, game.Run("show inventory"));
        Assert.True(Play.ItemAt(0, 9).m_equipped);

        // Load alone must not reshape the grid: 8 × 15 − 2 = 118 free cells are expected after
        // Load and 8 × 9 − 1 = 71 only once OnSpawned has run.
        var saved = new ZPackage();
        Player.m_localPlayer.Save(saved);
        Player.m_localPlayer.Load(new ZPackage(saved.GetArray()));
        Assert.Equal(8 * 15 - 2, Inv.GetEmptySlots());
        Player.m_localPlayer.OnSpawned();
        Assert.Equal(8 * 9 - 1, Inv.GetEmptySlots());
    }

    [Fact]
    public void J2_a_height_changed_by_another_mod_is_set_back_unless_an_item_would_be_cut_off()
    {
        var game = Play.New();
        // The once-a-second check may fall in the command's own frame, so both outputs are read.
        Assert.Contains("Gearhold sets it back to 13", game.Run("othermod height 20") + game.Run("frames 21"));
        Assert.Equal(13, Inv.GetHeight());

        game.Run("give Wood 5");
        Inv.SetHeight(20);
        // An item at row 15 would be cut off by going back to 13 rows, so the 20-row height is
        // left alone.
        Inv.GetAllItems()[0].m_gridPos = new Vector2i(0, 15);
        game.Run("frames 21");
        Assert.Equal(20, Inv.GetHeight());
    }

    [Fact]
    public void J50_closing_the_plug_in_removes_its_patches_and_no_others()
    {
        var game = Play.New();
        // A second Harmony instance patches the same method, so the test can check that unloading
        // removes only the plug-in's own patches.
        var other = new Harmony("test.othermod");
        var target = AccessTools.Method(typeof(Player), nameof(Player.UseHotbarItem));
        other.Patch(target, postfix: new HarmonyMethod(typeof(SetTests), nameof(OtherPostfix)));
        try
        {
            Assert.Contains("com.ellenor.gearhold", Harmony.GetPatchInfo(target).Owners);
            game.Run("quit");
            Assert.Equal(new[] { "test.othermod" }, Harmony.GetPatchInfo(target).Owners);
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains("com.ellenor.gearhold"));
        }
        finally
        {
            other.UnpatchAll("test.othermod");
            // Reloading the plug-in and flushing destroyed objects leave the shared world running
            // the plug-in again for the tests that follow.
            Chainloader.Load(System.Reflection.Assembly.Load("Gearhold"));
            Object.FlushDestroyed();
        }
    }

    /// <summary>
    /// Has no body; it only gives the other Harmony instance a patch to own.
    /// </summary>
    private static void OtherPostfix() { }
}
