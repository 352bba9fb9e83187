/*
 * Checks the looks menu and what it changes: which looks are unlocked, applying, hiding and saving
 * looks, dyes on armour textures, dye, glow and shine kept on a weapon, presets, the sparkle
 * marker, the character-select preview and text fields. Results are read through the hashes and
 * models of the visible equipment, the textures and colours drawn, the player data dump and the
 * item's custom data. Saved choices persist, while unsaved ones are undone when the menu is left.
 * Several tests start from Dressed, which leaves the inventory open so a shift right click on a
 * worn slot opens the menu.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Looks, dyes, glows, presets, badges, the character-select preview and typing.</summary>
public class LooksTests
{
    /// <summary>
    /// The local player's visible equipment, read for model hashes and models; it needs a spawned
    /// local player.
    /// </summary>
    private static VisEquipment Vis => Player.m_localPlayer.GetComponent<VisEquipment>();

    /// <summary>The texture a model's renderer draws: the property block's when it has one, else the material's.</summary>
    private static Texture2D Drawn(GameObject model)
    {
        // Takes the first MeshRenderer, inactive children included, so a hidden part still yields
        // a texture.
        Renderer renderer = model.GetComponentInChildren<MeshRenderer>(true);
        // The cast expects a Texture2D; the dye test compares its pixels and, after a reset, the
        // object itself.
        return (Texture2D)(renderer.PropertyBlockAt(0)?.GetTexture("_MainTex") ?? renderer.sharedMaterial.GetTexture("_MainTex"));
    }

    /// <summary>A character wearing a leather helmet and tunic, with the bronze helmet look unlocked.</summary>
    private static Example.Session Dressed()
    {
        var game = Play.New();
        game.Run("give HelmetLeather");
        game.Run("give ArmorLeatherChest");
        game.Run("give Wood 20");
        // Crafting unlocks the bronze helmet look, as J32 checks.
        game.Run("craft HelmetBronze");
        game.Run("craft HelmetLeather");
        // Left open so callers can shift right click a worn slot to open the looks menu.
        game.Run("inventory open");
        return game;
    }

    [Fact]
    public void J32_crafted_pieces_and_held_pieces_without_a_recipe_unlock_their_look()
    {
        var game = Play.New();
        game.Run("give Wood 10");
        game.Run("craft HelmetBronze");
        game.Run("give KnifeFlint");
        game.Run("give SwordBronze");
        game.Run("frames 45");
        string looks = game.Run("show data");
        // The line break pins the whole list: the crafted helmet and the held knife are unlocked,
        // the bronze sword given here is not.
        Assert.Contains("BraneNo.Looks = HelmetBronze,KnifeFlint\n", looks);
    }

    [Fact]
    public void J33_the_looks_menu_draws_the_chosen_look_saves_it_and_undoes_an_unsaved_session()
    {
        var game = Dressed();
        // The menu's preview draws the character through the BraneNoPreview picture.
        Assert.Contains("CharacterPreview [picture BraneNoPreview]", game.Run("click TransmogButton") + game.Run("show screen Menu"));
        game.Run("click \"Bronze helmet\"");
        // A chosen look changes the helmet model's hash at once; Hide sets it to 0, no model at
        // all.
        Assert.Equal("HelmetBronze".GetStableHashCode(), Vis.CurrentHash("helmet"));
        game.Run("click Hide");
        Assert.Equal(0, Vis.CurrentHash("helmet"));
        game.Run("click \"Bronze helmet\"");
        game.Run("click SAVE");
        // SAVE writes the look into the player data under index 0.
        Assert.Contains("BraneNo.Look.0 = Helmet=HelmetBronze", game.Run("show data"));

        game.Run("inventory open");
        game.Run("click SlotChest shift-right");
        game.Run("click Hide");
        Assert.Equal(0, Vis.CurrentHash("chest"));
        // BACK closes the inventory and drops the unsaved Hide, so the leather chest is drawn
        // again; closing the inventory does the same.
        game.Run("click \"< BACK\"");
        Assert.False(InventoryGui.IsVisible());
        Assert.Equal("ArmorLeatherChest".GetStableHashCode(), Vis.CurrentHash("chest"));
        game.Run("inventory open");
        game.Run("click SlotChest shift-right");
        game.Run("click Hide");
        game.Run("inventory close");
        Assert.Equal("ArmorLeatherChest".GetStableHashCode(), Vis.CurrentHash("chest"));

        game.Run("inventory open");
        game.Run("click SlotHelmet shift-right");
        // Typing in the name field filters the grid, here down to one look.
        game.Run("type PresetName bronze");
        Assert.Contains("\"LOOKS  (1)\"", game.Run("show screen Menu"));
        game.Run("type PresetName \"\"");
        // The first icon is the worn item, followed by the looks on offer; the two sort buttons
        // reorder them as asserted.
        Assert.Equal(new[] { "HelmetLeather", "HelmetBronze", "HelmetLeather" }, LookGrid(game));
        game.Run("click \"SORT: NAME\"");
        Assert.Equal(new[] { "HelmetLeather", "HelmetLeather", "HelmetBronze" }, LookGrid(game));
        game.Run("click \"SORT: POWER\"");
        Assert.Equal(new[] { "HelmetLeather", "HelmetBronze", "HelmetLeather" }, LookGrid(game));
    }

    [Fact]
    public void J33_the_look_of_a_known_recipe_is_offered_without_being_unlocked()
    {
        var game = Play.New();
        game.Run("give ArmorLeatherChest");
        // A learned recipe offers its look; applying it still writes no unlock into the data, even
        // after 45 frames.
        game.Run("learn ArmorBronzeChest");
        game.Run("inventory open");
        game.Run("click SlotChest shift-right");
        game.Run("click \"Bronze plate cuirass\"");
        Assert.Equal("ArmorBronzeChest".GetStableHashCode(), Vis.CurrentHash("chest"));
        game.Run("frames 45");
        Assert.DoesNotContain("BraneNo.Looks =", game.Run("show data"));
    }

    /// <summary>The icons of the look grid in screen order: the original, then the looks on offer.</summary>
    private static string[] LookGrid(Example.Session game)
    {
        string screen = game.Run("show screen Content");
        // The icons are taken from the dump between the LOOKS header and SHOWN NOW; if either is
        // missing, IndexOf gives -1 and Substring throws.
        int from = screen.IndexOf("\"LOOKS  ("), to = screen.IndexOf("\"SHOWN NOW\"");
        // Each icon reference yields the prefab name before "_icon", so "[image HelmetBronze_icon"
        // gives HelmetBronze.
        return System.Text.RegularExpressions.Regex.Matches(screen.Substring(from, to - from), @"icon \[image (\w+)_icon")
            .Select(m => m.Groups[1].Value).ToArray();
    }

    [Fact]
    public void J33_a_weapons_look_is_kept_on_the_item()
    {
        var game = Play.New();
        game.Run("give SwordGlowing");
        game.Run("give Wood 10");
        game.Run("craft SwordBronze");
        game.Run("inventory open");
        // Alt plus right click on the first grid cell opens the menu for the weapon there; cell
        // names count from 1.
        game.Run("click \"Cell 1,1\" alt-right");
        // "#2" picks the second object of that name on screen.
        game.Run("click \"Bronze sword#2\"");
        game.Run("click SAVE");
        // A weapon's saved look goes into the item's own custom data, so it stays with the item.
        Assert.Equal("SwordBronze", Play.Item("SwordGlowing").m_customData["BraneNo.Skin"]);
        Assert.Equal("SwordBronze".GetStableHashCode(), Vis.CurrentHash("right"));
    }

    [Fact]
    public void J34_a_dye_recolours_the_chest_and_its_body_texture_zones_blink_and_reset_undoes_it()
    {
        var game = Dressed();
        // The texture from before dyeing is kept to compare pixels and to check that reset brings
        // back this same object.
        Texture2D original = Drawn(Vis.Models("chest")[0]);
        game.Run("click SlotChest shift-right");
        Assert.Contains("Chip Zone 3", game.Run("show screen Menu"));
        // Red is stored as a hex colour for the chest under index 0.
        game.Run("click SwatchRed");
        Assert.Contains("BraneNo.Dye.0 = Chest=#D93636", game.Run("show data"));
        Texture2D dyed = Drawn(Vis.Models("chest")[0]);
        Assert.NotEqual(original.GetPixels32()[0], dyed.GetPixels32()[0]);
        Assert.Contains("body chest (dyed)", game.Run("show equipped"));

        // Picking a zone makes it blink, so the texture drawn 40 frames later differs from the one
        // at the click.
        game.Run("click \"Chip Zone 2\"");
        Texture2D flashing = Drawn(Vis.Models("chest")[0]);
        game.Run("frames 40");
        Texture2D after = Drawn(Vis.Models("chest")[0]);
        Assert.NotEqual(after.GetPixels32(), flashing.GetPixels32());

        game.Run("click \"Chip ALL\"");
        game.Run("click RESET");
        game.Run("frames 40");
        Assert.DoesNotContain("BraneNo.Dye.0", game.Run("show data"));
        // After RESET the renderer draws the very original texture object, not a copy with equal
        // pixels.
        Assert.Same(original, Drawn(Vis.Models("chest")[0]));
    }

    [Fact]
    public void J35_J36_a_weapons_dye_glow_and_shine_stay_on_the_item_and_recolour_its_model_and_effects()
    {
        var game = Play.New();
        game.Run("give SwordGlowing");
        game.Run("inventory open");
        game.Run("click \"Cell 1,1\" alt-right");
        // COLOR, GLOW and SHINE choose what the next swatch sets; each is kept under its own
        // custom-data key on the item.
        game.Run("click COLOR");
        game.Run("click SwatchBlue");
        Assert.Contains("right SwordGlowing (dyed)", game.Run("show equipped"));
        Assert.True(Play.Item("SwordGlowing").m_customData.ContainsKey("BraneNo.Dye"));

        game.Run("click GLOW");
        game.Run("click SwatchGreen");
        game.Run("frames 4");
        GameObject model = Vis.Models("right")[0];
        Assert.True(Play.Item("SwordGlowing").m_customData.ContainsKey("BraneNo.Glow"));
        // A green glow gives both the particle start colour and the light more green than red.
        Color green = model.transform.Find("fx").GetComponent<ParticleSystem>().main.startColor.color;
        Assert.True(green.g > green.r);
        Assert.True(model.GetComponentInChildren<Light>().color.g > model.GetComponentInChildren<Light>().color.r);
        game.Run("click SHINE");
        game.Run("click SwatchRed");
        Assert.True(Play.Item("SwordGlowing").m_customData.ContainsKey("BraneNo.Shine"));

        game.Run("click GLOW");
        // Sliders #2 and #3 set saturation and value: 41 and 50 read back in HSV as 0.41 and 0.5,
        // within 0.02.
        game.Run("slide PickerSlider#2 41");
        game.Run("slide PickerSlider#3 50");
        game.Run("frames 5");
        foreach (Color drawn in new[] { model.transform.Find("fx").GetComponent<ParticleSystem>().main.startColor.color, model.GetComponentInChildren<Light>().color })
        {
            Color.RGBToHSV(drawn, out _, out float s, out float v);
            Assert.Equal(0.41f, s, 0.02f);
            Assert.Equal(0.5f, v, 0.02f);
        }
        game.Run("click SAVE");
        // The saved glow has three colon-separated parts, such as "120:41:50".
        string glow = Play.Item("SwordGlowing").m_customData["BraneNo.Glow"];
        Assert.Equal(3, glow.Split(':').Length);
        // It survives a relog unchanged, and reopening the menu sets the second slider from its
        // middle part.
        game.Run("relog");
        Assert.Equal(glow, Play.Item("SwordGlowing").m_customData["BraneNo.Glow"]);
        game.Run("inventory open");
        game.Run("click \"Cell 1,1\" alt-right");
        UnityEngine.UI.Slider saturation = Play.OnScreen("Content").GetComponentsInChildren<UnityEngine.UI.Slider>()[1];
        Assert.Equal(int.Parse(glow.Split(':')[1]), saturation.value, 0.5);
    }

    [Fact]
    public void J36_a_stored_glow_reads_back_as_a_hue_a_toned_colour_white_or_nothing()
    {
        var game = Play.New();
        game.Run("give SwordGlowing");
        // Each stored text with the colour expected: "120" is hue 120/360 = 1/3 at saturation 0.9
        // and full value; "120:41:50" adds saturation and value as 0.41 and 0.5; "white" is white;
        // text without a number gives (1, 0.45, 0.1).
        foreach (var (text, drawn) in new[] { ("120", Color.HSVToRGB(1 / 3f, 0.9f, 1f)), ("120:41:50", Color.HSVToRGB(1 / 3f, 0.41f, 0.5f)),
            ("white", Color.white), ("no number", new Color(1f, 0.45f, 0.1f)) })
        {
            Play.Item("SwordGlowing").m_customData["BraneNo.Glow"] = text;
            // A relog makes the sword read the edited custom data again, and 5 frames pass before
            // the colour is read.
            game.Run("relog");
            game.Run("frames 5");
            // Colours are compared by their printed text rather than as floats.
            Assert.Equal(drawn.ToString(), Vis.Models("right")[0].GetComponentInChildren<ParticleSystem>().main.startColor.color.ToString());
        }
    }

    [Fact]
    public void J37_a_preset_keeps_the_looks_and_dyes_and_loads_them_back()
    {
        var game = Dressed();
        game.Run("click SlotHelmet shift-right");
        game.Run("click \"Bronze helmet\"");
        game.Run("click SwatchRed");
        game.Run("click PRESETS");
        game.Run("click SAVE#2");
        // The preset holds the helmet's look and red dye; the name typed after SAVE is stored
        // under index 0.
        game.Run("type PresetName Battle");
        Assert.Contains("BraneNo.PresetName.0 = Battle", game.Run("show data"));
        game.Run("click LOOKS");
        // Hiding the helmet and RESET change the current state, so LOAD must bring back both look
        // and dye.
        game.Run("click Hide");
        game.Run("click RESET");
        game.Run("click PRESETS");
        game.Run("click LOAD");
        string data = game.Run("show data");
        Assert.Contains("BraneNo.Look.0 = Helmet=HelmetBronze", data);
        Assert.Contains("BraneNo.Dye.0 = Helmet=#D93636", data);
        game.Run("click X");
        // X deletes the preset from the player data.
        Assert.DoesNotContain("BraneNo.Preset.0", game.Run("show data"));
    }

    [Fact]
    public void J38_items_with_a_look_dye_or_glow_show_the_star_on_their_grid_cell_and_panel_slot()
    {
        var game = Dressed();
        game.Run("give SwordGlowing");
        game.Run("click SlotHelmet shift-right");
        game.Run("click \"Bronze helmet\"");
        game.Run("click SAVE");
        game.Run("inventory open");
        // Only items with a saved look, dye or glow carry the sparkle: the helmet does, the plain
        // chest does not.
        Assert.Contains("MGH_LookSparkle", game.Run("show screen SlotHelmet"));
        Assert.DoesNotContain("MGH_LookSparkle", game.Run("show screen SlotChest"));
        Vector2i sword = Play.Item("SwordGlowing").m_gridPos;
        // Grid cell names count from 1, so grid position (0,0) is "Cell 1,1".
        string cell = $"\"Cell {sword.x + 1},{sword.y + 1}\"";
        Assert.DoesNotContain("MGH_LookSparkle", game.Run("show screen " + cell));
        game.Run("click " + cell + " alt-right");
        game.Run("click SwatchBlue");
        game.Run("click SAVE");
        // The sword gets its sparkle only once its blue dye is saved and the inventory is drawn
        // again.
        game.Run("inventory open");
        Assert.Contains("MGH_LookSparkle", game.Run("show screen " + cell));
    }

    [Fact]
    public void J39_the_character_select_preview_wears_the_looks_and_dyes()
    {
        var game = Dressed();
        game.Run("click SlotHelmet shift-right");
        game.Run("click \"Bronze helmet\"");
        game.Run("click SwatchRed");
        game.Run("click SAVE");
        // Character select draws the saved look and dye on the helmet and the chest as it is.
        Assert.Contains("character select: drawn: helmet HelmetBronze (dyed), chest ArmorLeatherChest", game.Run("charselect"));
        game.Run("play");
    }

    [Fact]
    public void J31_a_text_field_takes_the_games_field_sprite_again_after_it_was_unloaded_and_loaded()
    {
        var game = Dressed();
        game.Run("click SlotChest shift-right");
        // Destroys the loaded text_field sprite, as an unload would; Single fails unless exactly
        // one exists.
        Object.Destroy(Resources.FindObjectsOfTypeAll<Sprite>().Single(s => s.name == "text_field"));
        game.Run("frames 1");
        // A new sprite of the same name stands in for the reload; after the next menu action the
        // field must hold this very object.
        Sprite loaded = Sprite.Create(new Texture2D(8, 8) { name = "text_field" }, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
        game.Run("click Hide");
        Assert.Same(loaded, Play.OnScreen("HexField").GetComponent<UnityEngine.UI.Image>().sprite);
    }

    [Fact]
    public void J31_the_games_key_queries_read_false_while_a_gearhold_text_field_has_focus()
    {
        var game = Dressed();
        game.Run("click SlotChest shift-right");
        game.Run("click HexField");
        // Z is held through the test input; finally releases it so later tests do not see it held.
        Input.Hold(KeyCode.Z, true);
        try
        {
            // While the hex field has focus, the game's own key query reads false.
            Assert.False(ZInput.GetKey(KeyCode.Z));
            // Clicking a swatch takes focus from the field, and 9 frames later Z reads true again.
            game.Run("click SwatchRed");
            game.Run("frames 9");
            Assert.True(ZInput.GetKey(KeyCode.Z));
        }
        finally { Input.Hold(KeyCode.Z, false); }
    }
}
