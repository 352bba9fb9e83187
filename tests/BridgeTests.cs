using System.Linq;
using Xunit;

/// <summary>The bridges to the other mods and the refusal to load beside conflicting ones, each run as the example
/// runs with those mods installed.</summary>
public class BridgeTests
{
    [Fact]
    public void J47_with_store_and_craft_its_sort_is_gearholds_and_its_dump_leaves_the_slots_alone()
    {
        string output = Play.RunExample("storeandcraft",
            "give SwordBronze", "give HelmetLeather", "give Wood 50", "inventory open", "drag 1 7", "click SlotQuick1",
            "give Wood 20", "give Stone 10", "give CookedMeat 3", "give Resin 5", "inventory close",
            "key F6", "show inventory", "chest add Wood", "key F7", "show chest", "show inventory");
        string[] sorted = output.Split("inventory 8x13")[1].Split('\n');
        Assert.Equal("row  1: SwordBronze [worn] | . | . | . | . | . | . | .", sorted[1]);
        Assert.Equal("row  2: Resin x5 | Stone x10 | Wood x20 | CookedMeat x3 | . | . | . | .", sorted[2]);
        Assert.StartsWith("row  8: HelmetLeather [worn] |", sorted[9]);
        Assert.Equal("row 10: Wood x50 | . | . | . | . | . | . | .", sorted[11]);
        Assert.Contains("chest: Wood x21", output);
        Assert.Contains("row 10: Wood x50", output.Split("inventory 8x13")[2]);
    }

    [Fact]
    public void J46_with_path_of_valheiman_its_equipment_system_is_off_and_its_lines_are_on_the_sheet()
    {
        // Its own switch is turned on again, as a version without the API to turn it off would leave it: then only
        // Gearhold's patches on its rows keep it from refusing pick-ups.
        string output = Play.RunExample("pathofvalheiman", new[] { "config \"5. Controls\" \"Equipment system\"",
            "config \"5. Controls\" \"Equipment system\" true", "give SwordBronze", "give TrinketBronzeHealth", "give BeltStrength", "give HelmetLeather" }
            .Concat(Enumerable.Repeat("give Stone 50", 33)).Concat(new[] { "inventory open", "frames 5", "show screen SheetView" }).ToArray());
        Assert.Contains("Path of Valheiman found: its equipment system is turned off", output);
        Assert.Contains("Equipment system = false", output);
        Assert.DoesNotContain("not picked up", output);
        foreach (string line in new[] { "+2 Fire damage", "+5% Stamina regeneration", "+10 Carry weight", "ENCHANTMENTS / +2% Fire resistance" })
            Assert.Contains(line, output);
    }

    [Fact]
    public void J48_gearhold_is_not_loaded_beside_a_mod_it_is_incompatible_with()
    {
        string refused = Play.RunExample("extraslots", "show inventory");
        Assert.Contains("Could not load [com.ellenor.gearhold] because it is incompatible with: shudnal.ExtraSlots", refused);
        Assert.DoesNotContain("Ellenor's Gearhold v1.4.0 loaded.", refused);
        Assert.Contains("inventory 8x4", refused);
    }
}
