using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The host's part: loads the plug-ins as BepInEx does, starts the world with a local player, and takes the
    /// player's input as commands, one a line, running frames between them. What the player would see is
    /// written to the output.
    /// </summary>
    public class Session
    {
        private static readonly Dictionary<string, string> s_mods = new Dictionary<string, string>
        {
            { "storeandcraft", "StoreAndCraft" }, { "pathofvalheiman", "PathOfValheiman" }, { "extraslots", "ExtraSlots" },
        };

        private static Session s_current;
        private readonly StringBuilder m_output = new StringBuilder();
        private readonly Action<string> m_echo;
        public bool Quit { get; private set; }

        /// <summary>Loads the plug-ins (once per process), starts the world and spawns a new character.</summary>
        public Session(string configPath, IEnumerable<string> withMods = null, Action<string> echo = null)
        {
            m_echo = echo;
            if (s_current == null)
            {
                ManualLogSource.Written += line => s_current.Write(line);
                MessageHud.Shown += (type, text) => s_current.Write("[" + type + "] " + text);
                Paths.ConfigPath = configPath;
                Directory.CreateDirectory(configPath);
                var assemblies = new List<Assembly> { Assembly.Load("Gearhold") };
                foreach (string mod in withMods ?? Enumerable.Empty<string>())
                    assemblies.Add(Assembly.Load(s_mods[mod.Trim().ToLowerInvariant()]));
                s_current = this;
                Chainloader.Load(assemblies.ToArray());
            }
            s_current = this;
            if (Player.m_localPlayer != null) UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
            GameHost.StartWorld();
            GameHost.SpawnPlayer();
            Frames.Run();
        }

        private void Write(string line)
        {
            m_output.AppendLine(line);
            m_echo?.Invoke(line);
        }

        /// <summary>Runs one command and returns what it printed (log lines and messages included).</summary>
        public string Run(string line)
        {
            m_output.Clear();
            s_current = this;
            List<string> words = Split(line);
            if (words.Count == 0 || words[0].StartsWith("#")) return "";
            try { Do(words); }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is IndexOutOfRangeException || ex is InvalidOperationException)
            {
                Write("error: " + ex.Message);
            }
            return m_output.ToString();
        }

        private void Do(List<string> w)
        {
            Player player = Player.m_localPlayer;
            switch (w[0])
            {
                case "frames":
                    Frames.Run(int.Parse(w[1]));
                    break;
                case "give":
                    if (!GameHost.Give(w[1], w.Count > 2 ? int.Parse(w[2]) : 1)) Write("not picked up: " + w[1]);
                    Frames.Run();
                    break;
                case "config":
                    ConfigEntryBase entry = Chainloader.PluginInfos.Values.Select(p => p.Instance?.Config[w[1], w[2]]).FirstOrDefault(e => e != null)
                        ?? throw new ArgumentException("no setting [" + w[1] + "] " + w[2]);
                    entry.SetSerializedValue(w.Count > 3 ? w[3] : "");
                    Write("[" + w[1] + "] " + w[2] + " = " + entry.GetSerializedValue());
                    Frames.Run();
                    break;
                case "show":
                    Show(w[1], player);
                    break;
                case "quit":
                    foreach (PluginInfo info in Chainloader.PluginInfos.Values.Where(p => p.Instance != null))
                        UnityEngine.Object.Destroy(info.Instance.gameObject);
                    Frames.Run();
                    Quit = true;
                    break;
                default:
                    throw new ArgumentException("unknown command " + w[0]);
            }
        }

        private void Show(string what, Player player)
        {
            switch (what)
            {
                case "inventory":
                    ShowInventory(player.GetInventory());
                    break;
                case "data":
                    foreach (var pair in player.m_customData.OrderBy(p => p.Key, StringComparer.Ordinal))
                        Write(pair.Key + " = " + (pair.Value.Length > 120 ? pair.Value.Substring(0, 120) + "…" : pair.Value));
                    break;
                default:
                    throw new ArgumentException("show inventory|data");
            }
        }

        private void ShowInventory(Inventory inventory)
        {
            int grid = InventoryGui.instance.GetGridRows();
            Write($"inventory {inventory.GetWidth()}x{inventory.GetHeight()}: {grid} grid rows, {Math.Max(0, inventory.GetHeight() - grid)} hidden rows");
            for (int y = 0; y < inventory.GetHeight(); y++)
            {
                if (y == grid) Write("-- hidden rows --");
                var cells = new List<string>();
                for (int x = 0; x < inventory.GetWidth(); x++)
                {
                    ItemDrop.ItemData item = inventory.GetItemAt(x, y);
                    cells.Add(item == null ? "." : Describe(item));
                }
                Write($"row {y + 1,2}: " + string.Join(" | ", cells));
            }
        }

        private static string Describe(ItemDrop.ItemData item) =>
            (item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name) + (item.m_stack > 1 ? " x" + item.m_stack : "")
            + (item.m_equipped ? " [worn]" : "");

        /// <summary>Splits a line into words; double quotes keep spaces inside one word.</summary>
        private static List<string> Split(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line.Trim())
            {
                if (c == '"') { quoted = !quoted; any = true; }
                else if (c == ' ' && !quoted) { if (any) words.Add(word.ToString()); word.Clear(); any = false; }
                else { word.Append(c); any = true; }
            }
            if (any) words.Add(word.ToString());
            return words;
        }
    }
}
