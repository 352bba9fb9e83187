/*
 * Holds named rectangles for the panel parts. Load rebuilds the table from the built-in Defaults
 * text, then overlays values from a JSON-like file in the BepInEx config folder. Get hands out a
 * part by name. The file is not parsed as full JSON: regexes pick out a leading "height" and every
 * brace-free object whose key is a known part name. Each Load starts again from the defaults, so
 * overrides that were removed from the file disappear on reload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;

namespace BraneNo.UI
{
    // All panel geometry lives here, with one set of numbers used by BOTH panels: the
    // inventory's grid and the equipment page. A layout file named
    // BraneNo.layout.json in the config folder overrides any of these parts by
    // name. Change a panel in two places again and it is, once more, a matter of luck
    // that they still match.
    internal static class PanelLayout
    {
        /// <summary>
        /// The file is looked up directly under Paths.ConfigPath.
        /// </summary>
        internal const string FileName = "BraneNo.layout.json";

        /// <summary>
        /// Fields follow the order in Defaults, so "Kopf 58,178,64,64" gives X=58, Y=178, W=64 and
        /// H=64. Because Part is a struct, Get returns a copy, and editing that copy leaves the
        /// table unchanged.
        /// </summary>
        internal struct Part
        {
            public float X;
            public float Y;
            public float W;
            public float H;
        }

        // Stage height in px at design resolution, shared by both panels instead of each
        // owning a copy. 1078 is the largest bottom edge in Defaults below (Fußzeile).
        internal static float Height { get; private set; } = 1090f;

        // Built-in layout; the layout file only adjusts entries listed here.
        private const string Defaults =
@"
Titel 230,34,420,44
Untertitel 230,64,420,20
Münzen 416,46,52,52
Set 1 90,102,128,34
Set 2 230,102,128,34
Set 3 370,102,128,34
Charakterblatt 230,483,248,674
Kopf 58,178,64,64
Brust 58,266,64,64
Beine 58,354,64,64
Cape 58,442,64,64
Schild 402,178,64,64
Trinket 1 308,856,46,46
Trinket 2 360,856,46,46
Trinket 3 412,856,46,46
Utility-Titel 118,778,160,22
Custom 1 402,262,52,52
Custom-Taste 1 402,320,56,22
Custom 2 402,358,52,52
Custom-Taste 2 402,416,56,22
Custom 3 402,454,52,52
Custom-Taste 3 402,512,56,22
Utility 1 48,856,46,46
Utility 2 100,856,46,46
Utility 3 152,856,46,46
AMMO-Knopf 461,522,14,56
Ammo-Dropdown 508,618,96,246
Ammo 1 508,526,46,46
Ammo 2 508,605,46,46
Ammo 3 508,684,46,46
Ammo-Taste 1 508,566,64,24
Ammo-Taste 2 508,645,64,24
Ammo-Taste 3 508,724,64,24
Food-Titel 100,910,156,22
Food 1 48,945,46,46
Food 2 100,945,46,46
Food 3 152,945,46,46
Food-Taste 1 48,979,48,24
Food-Taste 2 100,979,48,24
Food-Taste 3 152,979,48,24
Weapon-2-Titel 230,910,66,22
Weapon 2 230,945,46,46
Weapon-2-Taste 230,979,48,24
Mead-Titel 360,910,156,22
Mead 1 308,945,46,46
Mead 2 360,945,46,46
Mead 3 412,945,46,46
Mead-Taste 1 308,979,48,24
Mead-Taste 2 360,979,48,24
Mead-Taste 3 412,979,48,24
Quickslot-Titel 230,1000,410,22
Quickslot 1 48,1020,46,46
Quickslot 2 100,1020,46,46
Quickslot 3 152,1020,46,46
Quickslot 4 204,1020,46,46
Quickslot 5 256,1020,46,46
Quickslot 6 308,1020,46,46
Quickslot 7 360,1020,46,46
Quickslot 8 412,1020,46,46
Quickslot-Taste 1 48,1052,48,24
Quickslot-Taste 2 100,1052,48,24
Quickslot-Taste 3 152,1052,48,24
Quickslot-Taste 4 204,1052,48,24
Quickslot-Taste 5 256,1052,48,24
Quickslot-Taste 6 308,1052,48,24
Quickslot-Taste 7 360,1052,48,24
Quickslot-Taste 8 412,1052,48,24
Fußzeile 230,1078,370,18
HUD-Zahnrad 368,46,26,26
Custom 4 402,550,52,52
Custom-Taste 4 402,608,56,22
Custom 5 402,646,52,52
Custom-Taste 5 402,704,56,22
Custom 6 58,550,52,52
Custom-Taste 6 58,608,56,22
Custom 7 58,646,52,52
Custom-Taste 7 58,704,56,22
Custom 8 58,742,52,52
Custom-Taste 8 58,800,56,22
Custom 9 402,742,52,52
Custom-Taste 9 402,800,56,22
";

        private static readonly Dictionary<string, Part> s_parts = new Dictionary<string, Part>();

        internal static void Load()
        {
            s_parts.Clear();
            // Reset together with the table, so a file that is removed, or that lacks a height,
            // falls back to this value on the next Load.
            Height = 1090f;
            foreach (string line in Defaults.Split('\n'))
            {
                string l = line.Trim();
                // The name is everything before the last space, so names with spaces keep them: in
                // "Set 1 90,102,128,34" the gap is at index 5 and the name is "Set 1". Blank lines
                // give -1 and are skipped.
                int gap = l.LastIndexOf(' ');
                if (gap <= 0)
                    continue;
                string[] nums = l.Substring(gap + 1).Split(',');
                if (nums.Length != 4)
                    continue;
                // If a name repeats, the later line overwrites the earlier one.
                s_parts[l.Substring(0, gap)] = new Part { X = F(nums[0]), Y = F(nums[1]), W = F(nums[2]), H = F(nums[3]) };
            }

            try
            {
                string path = Path.Combine(Paths.ConfigPath, FileName);
                // With no file, the defaults stand and nothing is logged.
                if (!File.Exists(path))
                    return;
                string json = File.ReadAllText(path);

                // Stage height: only read when it is the file's first field.
                var mh = Regex.Match(json, "^\\s*\\{\\s*\"height\"\\s*:\\s*(-?[0-9.]+)");
                // Clamped to 200..2000, so 2400 becomes 2000 and 50 becomes 200. The pattern is
                // anchored at the opening brace, so a "height" found anywhere else never sets the
                // stage height.
                if (mh.Success)
                    Height = Math.Max(200f, Math.Min(2000f, F(mh.Groups[1].Value)));

                // Matches "name": { ... } with no braces inside, wherever it sits in the text.
                // Names missing from the defaults are ignored, so the file can adjust parts but
                // cannot add new ones.
                foreach (Match m in Regex.Matches(json, "\"([^\"]+)\"\\s*:\\s*\\{([^{}]*)\\}"))
                {
                    Part part;
                    if (!s_parts.TryGetValue(m.Groups[1].Value, out part))
                        continue;
                    string body = m.Groups[2].Value;
                    part.X = Field(body, "x", part.X);
                    part.Y = Field(body, "y", part.Y);
                    // Width and height are floored at 4; x and y are not bounded. A key missing
                    // from the body keeps the current value.
                    part.W = Math.Max(4f, Field(body, "width", part.W));
                    part.H = Math.Max(4f, Field(body, "height", part.H));
                    s_parts[m.Groups[1].Value] = part;
                }
                Plugin.Log.LogInfo("Gearhold panel layout loaded from " + path);
            }
            catch (Exception e)
            {
                // An error stops the overlay at the point where it happened. Parts and height
                // already taken from the file keep those values, and everything else keeps its
                // default.
                Plugin.Log.LogWarning("Gearhold: layout file ignored: " + e.Message);
            }
        }

        internal static Part Get(string name)
        {
            Part p;
            // An unknown name yields an all-zero Part instead of throwing.
            return s_parts.TryGetValue(name, out p) ? p : default(Part);
        }

        private static float Field(string body, string key, float fallback)
        {
            // The key must appear quoted exactly, and the first occurrence in the body wins.
            var m = Regex.Match(body, "\"" + key + "\"\\s*:\\s*(-?[0-9.]+)");
            return m.Success ? F(m.Groups[1].Value) : fallback;
        }

        private static float F(string s)
        {
            // Invariant culture makes "0.5" parse the same way under a locale that writes decimals
            // with a comma.
            return float.Parse(s, CultureInfo.InvariantCulture);
        }
    }
}
