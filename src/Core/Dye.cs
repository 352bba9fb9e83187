/*
 * Stores and encodes dye colours for gear pieces and items. A DyeValue is one zone, written as
 * "h,s,v" or "#RRGGBB". Zones are joined with '|', and a set's pieces are stored as "Piece=zones"
 * entries joined with ';'. Piece dyes live in the player's custom data under a key for the active
 * gear set, and item dyes live in the item's own custom data. Reads for a remote player come from
 * ColorSync's record when one exists. Every write clamps values, drops all-neutral entries, then
 * calls DyeRenderer.Apply so the change shows at once.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BraneNo.Patches;
using UnityEngine;

namespace BraneNo.Core;

// One zone's dye: either a hue/saturation/brightness shift or an exact
// target colour stored as 0xRRGGBB.
internal struct DyeValue
{
    /// <summary>
    /// Hue, Saturation and Brightness count only when IsTarget is false; Rgb counts only when it is
    /// true.
    /// </summary>
    public int Hue;
    public int Saturation;
    public int Brightness;
    public bool IsTarget;
    public int Rgb;

    /// <summary>
    /// A target colour is never neutral, even pure black (Rgb 0), so choosing black still counts as
    /// dyed.
    /// </summary>
    public bool IsNeutral => !IsTarget && Hue == 0 && Saturation == 0 && Brightness == 0;

    /// <summary>
    /// Unpacks each byte of Rgb into 0..1, e.g. 0xFF8000 gives (1, 0.502, 0).
    /// </summary>
    public Color TargetColor => new Color(
        ((Rgb >> 16) & 0xFF) / 255f,
        ((Rgb >> 8) & 0xFF) / 255f,
        (Rgb & 0xFF) / 255f);

    internal static DyeValue Target(Color color)
    {
        // The Color32 conversion rounds each channel to a byte before the three bytes are packed
        // into the low 24 bits.
        Color32 c = color;
        return new DyeValue { IsTarget = true, Rgb = (c.r << 16) | (c.g << 8) | c.b };
    }

    public bool SameAs(DyeValue o)
    {
        if (IsTarget != o.IsTarget) return false;
        // Only the fields of the active mode are compared, so stale shift values on a target are
        // ignored.
        if (IsTarget) return Rgb == o.Rgb;
        return Hue == o.Hue && Saturation == o.Saturation && Brightness == o.Brightness;
    }

    // "h,s,v" for a shift, "#RRGGBB" for a target colour.
    public override string ToString()
    {
        // X6 pads to six digits, e.g. 0x00FF00 becomes "#00FF00", which keeps the exact length of
        // 7 that Parse checks for.
        if (IsTarget) return "#" + Rgb.ToString("X6", CultureInfo.InvariantCulture);
        return Hue + "," + Saturation + "," + Brightness;
    }

    internal static DyeValue Parse(string raw)
    {
        var dye = default(DyeValue);
        // A '#' string with bad hex returns a neutral shift instead of falling through to the
        // comma branch.
        if (raw != null && raw.Length == 7 && raw[0] == '#')
        {
            if (int.TryParse(raw.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
            {
                dye.IsTarget = true;
                dye.Rgb = rgb & 0xFFFFFF;
            }
            return dye;
        }

        // Anything other than three comma parts stays neutral; a part that fails to parse is left
        // at 0, because TryParse writes 0 on failure.
        var parts = raw.Split(',');
        if (parts.Length == 3)
        {
            int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out dye.Hue);
            int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out dye.Saturation);
            int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out dye.Brightness);
        }
        return dye.Clamped();
    }

    // Hue wrapped into [-180, 180), saturation and brightness into [-100, 100].
    internal DyeValue Clamped()
    {
        // Targets keep only the 24-bit colour, and any shift fields are dropped.
        if (IsTarget) return new DyeValue { IsTarget = true, Rgb = Rgb & 0xFFFFFF };
        // Wraps, not clamps, the hue: 190 gives 10 - 180 = -170, and -200 gives 340 - 180 = 160.
        int hue = ((Hue + 180) % 360 + 360) % 360 - 180;
        return new DyeValue
        {
            Hue = hue,
            Saturation = Mathf.Clamp(Saturation, -100, 100),
            Brightness = Mathf.Clamp(Brightness, -100, 100),
        };
    }
}

// Dye storage: per gear set in the player's custom data, and per item in the
// item's custom data. Remote players are read from ColorSync instead.
internal static class Dye
{
    internal const string ItemKey = "BraneNo.Dye";

    static string Key(int set) => "BraneNo.Dye." + set;

    internal static DyeValue Get(Player player, Transmog.Piece piece) => GetZones(player, piece)[0];

    internal static DyeValue[] GetZones(Player player, Transmog.Piece piece)
    {
        // ColorSync.TryGet excludes the local player, so our own pieces always come from custom
        // data.
        if (ColorSync.TryGet(player, out var record)) return record.Piece(piece);

        DyeValue[] zones;
        // A missing or empty entry yields one neutral zone, so callers can always index [0].
        return Read(player).TryGetValue(piece.ToString(), out zones) && zones.Length != 0
            ? zones
            : new[] { default(DyeValue) };
    }

    internal static bool IsDyed(Player player, Transmog.Piece piece)
    {
        foreach (var zone in GetZones(player, piece))
            if (!zone.IsNeutral) return true;
        return false;
    }

    internal static void Set(Player player, Transmog.Piece piece, DyeValue dye)
    {
        Write(player, piece, new[] { dye });
    }

    internal static void SetZone(Player player, Transmog.Piece piece, int zone, int zoneCount, DyeValue dye)
    {
        Write(player, piece, WithZone(GetZones(player, piece), zone, zoneCount, dye));
    }

    // A single stored zone fills every zone; missing zones are neutral.
    static DyeValue[] WithZone(DyeValue[] current, int zone, int zoneCount, DyeValue dye)
    {
        // With a single stored zone A, zone 2 and zoneCount 4, the result is A, A, dye, A; a zone
        // past zoneCount grows the array to zone + 1.
        var zones = new DyeValue[Mathf.Max(zoneCount, zone + 1)];
        for (int i = 0; i < zones.Length; i++)
            zones[i] = current.Length == 1 ? current[0] : i < current.Length ? current[i] : default;
        zones[zone] = dye;
        return zones;
    }

    static void Write(Player player, Transmog.Piece piece, DyeValue[] zones)
    {
        var all = Read(player);
        var clamped = zones.Select(z => z.Clamped()).ToArray();
        // Neutral pieces are removed so they never appear in the stored string, and an empty map
        // removes the whole key.
        if (clamped.All(z => z.IsNeutral)) all.Remove(piece.ToString());
        else all[piece.ToString()] = clamped;

        // Only the active set is written; other sets' strings are untouched.
        int set = GearholdState.ActiveSet(player);
        if (all.Count == 0)
            player.m_customData.Remove(Key(set));
        else
            player.m_customData[Key(set)] = string.Join(";",
                all.Select(kv => kv.Key + "=" + string.Join("|", kv.Value.Select(z => z.ToString()))));

        DyeRenderer.Apply(player);
    }

    internal static DyeValue[] GetItemZones(ItemDrop.ItemData item)
    {
        if (item?.m_customData != null && item.m_customData.TryGetValue(ItemKey, out var raw) && raw.Length > 0)
        {
            var zones = raw.Split('|').Select(DyeValue.Parse).ToArray();
            if (zones.Length != 0) return zones;
        }
        return new[] { default(DyeValue) };
    }

    internal static bool ItemDyed(ItemDrop.ItemData item)
    {
        return item != null && GetItemZones(item).Any(z => !z.IsNeutral);
    }

    internal static string ReadItem(ItemDrop.ItemData item)
    {
        return item?.m_customData != null && item.m_customData.TryGetValue(ItemKey, out var raw) ? raw : null;
    }

    internal static void WriteItem(Player player, ItemDrop.ItemData item, string raw)
    {
        if (item == null) return;
        // ToRaw returns null for an all-neutral dye, so a neutral SetItem clears the item's key.
        if (string.IsNullOrEmpty(raw)) item.m_customData.Remove(ItemKey);
        else item.m_customData[ItemKey] = raw;
        DyeRenderer.Apply(player);
    }

    // Null when every zone is neutral.
    static string ToRaw(DyeValue[] zones)
    {
        var clamped = zones.Select(z => z.Clamped()).ToArray();
        if (clamped.All(z => z.IsNeutral)) return null;
        return string.Join("|", clamped.Select(z => z.ToString()));
    }

    internal static void SetItem(Player player, ItemDrop.ItemData item, DyeValue dye)
    {
        WriteItem(player, item, ToRaw(new[] { dye }));
    }

    internal static void SetItemZone(Player player, ItemDrop.ItemData item, int zone, int zoneCount, DyeValue dye)
    {
        WriteItem(player, item, ToRaw(WithZone(GetItemZones(item), zone, zoneCount, dye)));
    }

    internal static string ReadSet(Player player, int set)
    {
        return player.m_customData.TryGetValue(Key(set), out var raw) ? raw : null;
    }

    internal static void WriteSet(Player player, int set, string raw)
    {
        if (string.IsNullOrEmpty(raw)) player.m_customData.Remove(Key(set));
        else player.m_customData[Key(set)] = raw;
        DyeRenderer.Apply(player);
    }

    static Dictionary<string, DyeValue[]> Read(Player player)
    {
        var result = new Dictionary<string, DyeValue[]>();
        // Parses only the active set's string; entries without exactly one '=' are skipped.
        if (player.m_customData.TryGetValue(Key(GearholdState.ActiveSet(player)), out var raw))
        {
            foreach (var entry in raw.Split(';'))
            {
                var kv = entry.Split('=');
                if (kv.Length == 2)
                    result[kv[0]] = kv[1].Split('|').Select(DyeValue.Parse).ToArray();
            }
        }
        return result;
    }
}
