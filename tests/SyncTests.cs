/*
 * Checks how gear colours travel and show: own dyes and glow go into the player's ZDO string,
 * another player's string is drawn unless it is switched off or unreadable, tuning files reload
 * while playing, and export hotkeys write textures and weapon reports. RedChest dyes a chest red
 * for the tests that need a coloured item. Drawn finds the texture a slot's model shows now.
 * Another player is joined and left through Session commands, and leaving sits in finally so the
 * shared world carries no extra player into later tests.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Colour sync between players, dye tuning reload, texture and weapon-effect exports.</summary>
public class SyncTests
{
    /// <summary>
    /// Takes the first model in the slot and its first mesh renderer, inactive ones included.
    /// </summary>
    private static Texture Drawn(Player player, string slot)
    {
        Renderer renderer = player.GetComponent<VisEquipment>().Models(slot)[0].GetComponentInChildren<MeshRenderer>(true);
        // Prefers the texture in the renderer's first property block and falls back to the shared
        // material when that lookup yields null.
        return renderer.PropertyBlockAt(0)?.GetTexture("_MainTex") ?? renderer.sharedMaterial.GetTexture("_MainTex");
    }

    private static Example.Session RedChest()
    {
        var game = Play.New();
        game.Run("give ArmorLeatherChest");
        game.Run("inventory open");
        // Shift-right on the chest slot opens its colour menu, where red is picked and saved.
        game.Run("click SlotChest shift-right");
        game.Run("click SwatchRed");
        game.Run("click SAVE");
        return game;
    }

    [Fact]
    public void J40_own_colours_go_into_the_own_ZDO_and_another_players_colours_are_drawn_unless_switched_off()
    {
        var game = RedChest();
        game.Run("give SwordGlowing");
        game.Run("inventory open");
        // Alt-right on the first grid cell opens the sword's menu, where a green glow is set.
        game.Run("click \"Cell 1,1\" alt-right");
        game.Run("click GLOW");
        game.Run("click SwatchGreen");
        game.Run("click SAVE");
        // Colours are written to the ZDO a few frames later, hence the wait before reading the
        // string.
        game.Run("frames 12");
        string sent = Player.m_localPlayer.GetComponent<ZNetView>().GetZDO().GetString("BraneNo.Colors");
        // The string starts with its version and holds a Chest entry and a right-hand glow entry.
        Assert.StartsWith("1;", sent);
        Assert.Contains("Chest=#D93636", sent);
        Assert.Contains("R=~", sent);

        game.Run("other-player join");
        game.Run("other-player wear ArmorLeatherChest");
        game.Run("other-player wear SwordGlowing");
        Assert.Equal("other player: drawn: right SwordGlowing, chest ArmorLeatherChest\n", game.Run("show other"));
        game.Run("other-player colors \"1;Chest=#3677D9;R=~120:41:50~\"");
        game.Run("frames 12");
        // The colour string also dyes the body's chest mesh, apart from the worn armour.
        Assert.Contains("right SwordGlowing (glow), chest ArmorLeatherChest (dyed), body chest (dyed)", game.Run("show other"));
        Player other = Player.GetAllPlayers().Single(p => p != Player.m_localPlayer);
        // The glow entry is checked through the particle start colour: saturation 0.41 and
        // brightness 0.5, each within 0.01.
        Color.RGBToHSV(other.GetComponent<VisEquipment>().Models("right")[0].GetComponentInChildren<ParticleSystem>().main.startColor.color, out _, out float saturation, out float brightness);
        Assert.Equal(0.41f, saturation, 0.01f);
        Assert.Equal(0.5f, brightness, 0.01f);
        game.Run("other-player wear ArmorBronzeChest");
        // The dye follows the slot, so a new chest item is dyed too.
        Assert.Contains("chest ArmorBronzeChest (dyed)", game.Run("show other"));
        game.Run("config \"4 - UI\" ShowOthersColors false");
        game.Run("frames 12");
        // With ShowOthersColors off, the same string leaves the other player's gear plain.
        Assert.Equal("other player: drawn: right SwordGlowing, chest ArmorBronzeChest\n", game.Run("show other"));
        game.Run("other-player leave");
    }

    [Fact]
    public void J40_another_players_shield_keeps_its_dye_from_the_colour_string()
    {
        var game = Play.New();
        game.Run("other-player join");
        game.Run("other-player wear ShieldWood");
        game.Run("other-player colors \"1;Shield=#3677D9\"");
        game.Run("frames 12");
        try { Assert.Equal("other player: drawn: left ShieldWood (dyed)\n", game.Run("show other")); }
        finally { game.Run("other-player leave"); }
    }

    [Fact]
    public void J40_a_colour_string_of_another_version_or_a_malformed_one_leaves_the_gear_plain()
    {
        var game = Play.New();
        game.Run("other-player join");
        game.Run("other-player wear ArmorLeatherChest");
        game.Run("other-player wear SwordGlowing");
        try
        {
            // One string has an unknown version and the other a bad hex digit with an unclosed
            // glow entry; both must leave the gear plain.
            foreach (string colors in new[] { "2;Chest=#3677D9;R=~120~", "1;Chest=#36ZZD9;R=~120" })
            {
                game.Run($"other-player colors \"{colors}\"");
                game.Run("frames 12");
                Assert.Equal("other player: drawn: right SwordGlowing, chest ArmorLeatherChest\n", game.Run("show other"));
            }
        }
        finally { game.Run("other-player leave"); }
    }

    [Fact]
    public void J41_new_dye_and_zone_numbers_are_picked_up_within_a_second_and_redraw_the_dyes()
    {
        var game = RedChest();
        game.Run("frames 21");
        Texture before = Drawn(Player.m_localPlayer, "chest");
        try
        {
            game.Run("file write BraneNo.dye.json \"{ \\\"valMax\\\": 2 }\"");
            // The once-a-second file check rides on the half-second colour sync, so it can come 31 frames apart.
            Assert.Contains("Gearhold dye numbers loaded from BraneNo.dye.json", game.Run("frames 31"));
            // The tuned dye yields a new texture object for the chest, so the dye is drawn again.
            Assert.NotSame(before, Drawn(Player.m_localPlayer, "chest"));

            game.Run("file write BraneNo.zones.json \"{ \\\"ArmorLeatherChest_body_d\\\": { \\\"maxZones\\\": 2 } }\"");
            game.Run("frames 31");
            game.Run("inventory open");
            game.Run("click SlotChest shift-right");
            string menu = game.Run("show screen Menu");
            // Zones stop at 2 for this texture once the file is read.
            Assert.Contains("Chip Zone 2", menu);
            Assert.DoesNotContain("Chip Zone 3", menu);
        }
        finally
        {
            game.Run("file delete BraneNo.dye.json");
            game.Run("file delete BraneNo.zones.json");
            // Deleting both files and waiting for the next check puts the default numbers back
            // before the next test.
            game.Run("frames 31");
        }
    }

    [Fact]
    public void J43_J44_ctrl_shift_f10_and_f9_write_the_textures_as_pngs_and_the_weapon_effects_report()
    {
        var game = Play.New();
        string folder = Path.Combine(Play.ConfigPath, "BraneNo-textures");
        Assert.Matches(@"Gearhold: \d+ textures exported", game.Run("key LeftControl+LeftShift+F10"));
        Assert.True(File.Exists(Path.Combine(folder, "materials.txt")));
        var texture = (Texture2D)ObjectDB.instance.GetItemPrefab("HelmetBronze").transform.Find("attach").GetComponent<MeshRenderer>().sharedMaterial.GetTexture("_MainTex");
        var png = StbImageSharp.ImageResult.FromMemory(File.ReadAllBytes(Path.Combine(folder, "HelmetBronze__model__HelmetBronze_d.png")), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
        // Unity's GetPixels32 starts at the bottom-left pixel, while PNG rows run top-down, so the
        // last PNG row's first pixel must match: the export keeps the image upright.
        Color32 bottomLeft = texture.GetPixels32()[0];
        // Byte offset of the last row's first pixel at 4 bytes per pixel, e.g. 64 rows × 64 wide
        // gives 63 × 64 × 4 = 16128.
        int last = (png.Height - 1) * png.Width * 4;
        Assert.Equal((texture.width, texture.height), (png.Width, png.Height));
        Assert.Equal(new byte[] { bottomLeft.r, bottomLeft.g, bottomLeft.b, bottomLeft.a }, png.Data.Skip(last).Take(4));

        Assert.Contains("weapons written", game.Run("key LeftControl+LeftShift+F9"));
        // The weapon report is written both as a semicolon-separated CSV with one line per weapon
        // and as text.
        Assert.Contains(File.ReadAllLines(Path.Combine(Play.ConfigPath, "BraneNo-weapons.csv")), l => l.StartsWith("SwordGlowing;"));
        Assert.Contains("SwordGlowing", File.ReadAllText(Path.Combine(Play.ConfigPath, "BraneNo-weapons.txt")));
    }
}
