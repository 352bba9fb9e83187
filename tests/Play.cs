using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A new character in the one world of this test run, with every setting back at its default.</summary>
internal static class Play
{
    private static readonly string s_config = Path.Combine(Path.GetTempPath(), "gearhold-tests-" + System.Guid.NewGuid().ToString("N"));

    static Play() => System.AppDomain.CurrentDomain.ProcessExit += (_, __) => Directory.Delete(s_config, true);

    /// <summary>A command that fails (the example prints "error: …" and goes on) fails the test.</summary>
    internal static Session New()
    {
        foreach (ConfigEntryBase entry in Chainloader.PluginInfos.Values.SelectMany(p => p.Instance.Config.Entries))
            entry.BoxedValue = entry.DefaultValue;
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        return new Session(s_config, null, line => Assert.False(line.StartsWith("error: "), line));
    }

    internal static string ConfigPath => s_config;

    /// <summary>Runs the example in a process of its own, with these mods installed, on these commands.</summary>
    internal static string RunExample(string mods, params string[] commands)
    {
        string folder = Path.GetDirectoryName(typeof(Session).Assembly.Location);
        string config = Path.Combine(s_config, "run-" + System.Guid.NewGuid().ToString("N"));
        var start = new System.Diagnostics.ProcessStartInfo("dotnet", $"\"{Path.Combine(folder, "Example.dll")}\" --config \"{config}\"" + (mods != null ? " --with " + mods : ""))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        };
        using var process = System.Diagnostics.Process.Start(start);
        foreach (string command in commands.Append("quit")) process.StandardInput.WriteLine(command);
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.DoesNotMatch("(?m)^error: ", output);
        return output;
    }

    /// <summary>The active object of this name on screen (null when none).</summary>
    internal static UnityEngine.GameObject OnScreen(string name) =>
        GameHost.Screen.GetComponentsInChildren<UnityEngine.Transform>(false).FirstOrDefault(t => t.name == name)?.gameObject;

    internal static ItemDrop.ItemData ItemAt(int x, int y) => Player.m_localPlayer.GetInventory().GetItemAt(x, y);

    /// <summary>The first item of this prefab in the local player's inventory.</summary>
    internal static ItemDrop.ItemData Item(string prefab) =>
        Player.m_localPlayer.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == prefab);

    /// <summary>Lifts the item of this prefab from the grid and drops it on a panel slot (inventory open).</summary>
    internal static void Put(Session game, string prefab, string slot)
    {
        Vector2i at = Player.m_localPlayer.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == prefab && i.m_gridPos.y < 7).m_gridPos;
        game.Run($"drag {at.x + 1} {at.y + 1}");
        game.Run("click " + slot);
    }
}
