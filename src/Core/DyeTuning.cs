using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BraneNo.Core
{
    internal sealed class ZoneParams
    {
        public int StartClusters = 12;
        public int MaxZones = 8;
        public int Sample = 96;
        public float MinShare = 0.012f;
        public float MergeDistance = 0.12f;
        public float BrightnessWeight = 0.7f;
        public float ChromaWeight = 6f;
        public float Softness = 0.008f;
        public float MetalWeight = 0.8f;
    }

    internal static class DyeTuning
    {
        internal const string ZonesFileName = "BraneNo.zones.json";
        internal const string FileName = "BraneNo.dye.json";
        /// <summary>
        /// Load replaces this instance rather than changing it, so an instance already handed out
        /// keeps its numbers.
        /// </summary>
        public static ZoneParams Default = new ZoneParams();
        private static readonly Dictionary<string, ZoneParams> s_perTexture = new Dictionary<string, ZoneParams>();
        /// <summary>
        /// After a load, these stay within 0..2, 1..6 and 0..1 respectively.
        /// </summary>
        internal static float Detail = 1f, ValMax = 3f, ValFollow = 1f;

        // A texture can have its own numbers, since one tuning does not fit every piece. Keyed by the
        // texture's name; a texture without an entry keeps the defaults.
        internal static ZoneParams ParamsFor(string textureName) =>
            textureName != null && s_perTexture.TryGetValue(textureName, out ZoneParams p) ? p : Default;

        // The numbers files can change while the game runs: checked once a second by their stamps, the
        // newer of the numbers file and the zones file. A file that cannot be read keeps the last numbers.
        static float s_next;
        static DateTime s_stamp = DateTime.MinValue;

        // What the numbers read as right now. The dye cache keys on it, so changing a number takes effect
        // immediately rather than reusing a colouring made under the old ones.
        internal static int Version { get; private set; }

        internal static bool Tick()
        {
            // Unscaled time keeps the one-second check running while game time is slowed or
            // stopped.
            if (Time.unscaledTime < s_next) return false;
            s_next = Time.unscaledTime + 1f;
            try
            {
                string path = Path.Combine(BepInEx.Paths.ConfigPath, FileName);
                string zonesPath = Path.Combine(BepInEx.Paths.ConfigPath, ZonesFileName);
                // A missing file counts as MinValue. With both missing at start, the stamp matches
                // the initial one and the defaults stay.
                DateTime stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
                DateTime zonesStamp = File.Exists(zonesPath) ? File.GetLastWriteTimeUtc(zonesPath) : DateTime.MinValue;
                DateTime newest = stamp > zonesStamp ? stamp : zonesStamp;
                if (newest == s_stamp) return false;
                // The stamp is recorded before reading, so a failed read is tried again only after
                // a file's stamp changes.
                s_stamp = newest;
                Load(stamp == DateTime.MinValue ? null : File.ReadAllText(path), zonesStamp == DateTime.MinValue ? null : File.ReadAllText(zonesPath));
                Plugin.Log.LogInfo(stamp == DateTime.MinValue
                    ? "Gearhold dye numbers: file gone, defaults."
                    : "Gearhold dye numbers loaded from " + FileName);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Gearhold dye numbers: could not read the file: " + e.Message);
                return false;
            }
        }

        static void Load(string json, string zonesJson)
        {
            Detail = Number(json, "detail", 1f, 0f, 2f);
            ValMax = Number(json, "valMax", 3f, 1f, 6f);
            ValFollow = Number(json, "valFollow", 1f, 0f, 1f);
            Default = ReadZoneParams(json, null);
            s_perTexture.Clear();
            // Each flat object in the zones file holds one texture's own numbers, keyed by its name.
            if (zonesJson != null)
            {
                // Only objects without nested braces match. A name that appears twice takes its
                // last entry.
                foreach (Match m in Regex.Matches(zonesJson, "\"([^\"]+)\"\\s*:\\s*\\{([^{}]*)\\}"))
                    s_perTexture[m.Groups[1].Value] = ReadZoneParams(m.Groups[2].Value, Default);
            }
            // Raising Version makes zoned and target dyes miss the cache and be made again with
            // the new numbers.
            Version++;
            Zones.Forget();
        }

        static ZoneParams ReadZoneParams(string json, ZoneParams baseline)
        {
            ZoneParams b = baseline ?? new ZoneParams();
            return new ZoneParams
            {
                StartClusters = Mathf.RoundToInt(Number(json, "startClusters", b.StartClusters, 2f, 16f)),
                MaxZones = Mathf.RoundToInt(Number(json, "maxZones", b.MaxZones, 1f, 8f)),
                MinShare = Number(json, "minShare", b.MinShare, 0f, 0.2f),
                MergeDistance = Number(json, "merge", b.MergeDistance, 0.01f, 2f),
                BrightnessWeight = Number(json, "bw", b.BrightnessWeight, 0f, 3f),
                ChromaWeight = Number(json, "wc", b.ChromaWeight, 0f, 20f),
                Sample = Mathf.RoundToInt(Number(json, "sample", b.Sample, 24f, 256f)),
                Softness = Number(json, "soft", b.Softness, 0.001f, 1f),
                MetalWeight = Number(json, "wm", b.MetalWeight, 0f, 5f),
            };
        }

        static float Number(string json, string key, float fallback, float min, float max)
        {
            if (json == null) return fallback;
            // The first occurrence of the key anywhere in the text is used. A missing or
            // unparsable value gives the fallback, and a parsed one is clamped. Example:
            // "maxZones": 12 reads as 8.
            Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*(-?[0-9.]+(?:[eE]-?[0-9]+)?)");
            return m.Success && float.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
                ? Mathf.Clamp(v, min, max)
                : fallback;
        }
    }
}
