/*
 * Checks the number of inventory grid rows: the ExtraGridRows setting changes it, a shrink that
 * would drop rows holding items is refused, and rows added by another inventory mod survive a
 * relog.
 */
using Xunit;

public class InventoryLayoutTests
{
    [Fact]
    public void J1_grid_rows_grow_with_the_setting_and_a_shrink_over_items_is_refused()
    {
        var game = Play.New();
        Assert.Contains("7 grid rows, 6 hidden rows", game.Run("show inventory"));

        game.Run("config \"1 - Inventory\" ExtraGridRows 5");
        Assert.Contains("9 grid rows, 6 hidden rows", game.Run("show inventory"));
        // The stored state in the player data is checked along with the screen.
        Assert.Contains("BraneNo.State = v=3;a=0;r=9;g=6", game.Run("show data"));

        game.Run("give Wood 20");
        Assert.Contains("row  9: Wood x20", game.Run("show inventory"));
        // Lowering the setting to 3 would drop rows 8 and 9; row 9 holds the wood, so the change
        // is refused and 9 rows stay.
        string refused = game.Run("config \"1 - Inventory\" ExtraGridRows 3");
        Assert.Contains("Gearhold: rows not changed – row 8–9 still holds items", refused);
        Assert.Contains("9 grid rows", game.Run("show inventory"));
    }

    [Fact]
    public void J1_rows_an_inventory_mod_sells_are_added_to_the_grid_and_kept_after_a_relog()
    {
        var game = Play.New();
        game.Run("othermod rows 6");
        Assert.Contains("9 grid rows", game.Run("show inventory"));
        game.Run("relog");
        Assert.Contains("9 grid rows", game.Run("show inventory"));
    }
}
