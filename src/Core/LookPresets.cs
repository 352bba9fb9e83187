using System.Collections.Generic;
using HarmonyLib;

namespace BraneNo.Core;

/// <summary>
/// Eight slots per character saving a complete armour look under a name:
/// which pieces show which colours, stored in the character's own custom data.
/// </summary>
/// <remarks>
/// What a preset carries is every piece's transmog choice plus the dye
/// string of the active set. Applying one writes both back onto whichever
/// set is active.
/// </remarks>
internal static class LookPresets
{
    internal const int Count = 8;

    /// <summary>
    /// TryRead splits on this character and reads only the first two parts, so neither half may
    /// contain it.
    /// </summary>
    private const char Separator = '\u001F';

    private static string Key(int index) => "BraneNo.Preset." + index;

    internal static bool Has(Player player, int index) =>
        player.m_customData.ContainsKey(Key(index));

    internal static void Save(Player player, int index)
    {
        int set = GearholdState.ActiveSet(player);
        // A missing half is stored as empty, and TryRead turns an empty half back into null.
        string? looks = Transmog.ReadSetLooks(player, set) ?? "";
        string? dyes = Dye.ReadSet(player, set) ?? "";
        player.m_customData[Key(index)] = looks + Separator + dyes;
    }

    internal static void Clear(Player player, int index)
    {
        // The name goes too, so a reused slot starts with its numbered default.
        player.m_customData.Remove(Key(index));
        player.m_customData.Remove(NameKey(index));
    }

    private static string NameKey(int index) => "BraneNo.PresetName." + index;

    /// <summary>The player's name for a slot, or the numbered default.</summary>
    internal static string NameOf(Player player, int index) =>
        player.m_customData.TryGetValue(NameKey(index), out string name) && name.Length > 0
            ? name : "Preset " + (index + 1);

    internal static void SetName(Player player, int index, string name)
    {
        // Trimmed, then cut to 18 characters. A name equal to the slot's default, such as "Preset
        // 3" for index 2, is removed rather than stored, so NameOf gives the same text either way.
        name = (name ?? "").Trim();
        if (name.Length > 18)
        {
            name = name.Substring(0, 18);
        }
        if (name.Length == 0 || name == "Preset " + (index + 1))
        {
            player.m_customData.Remove(NameKey(index));
        }
        else
        {
            player.m_customData[NameKey(index)] = name;
        }
    }

    internal static void Apply(Player player, int index)
    {
        // A slot with no saved preset leaves the active set unchanged.
        if (!TryRead(player, index, out string? looks, out string? dyes))
        {
            return;
        }
        int set = GearholdState.ActiveSet(player);
        Transmog.WriteSetLooks(player, set, looks);
        Dye.WriteSet(player, set, dyes);
    }

    private static bool TryRead(Player player, int index, out string? looks, out string? dyes)
    {
        looks = dyes = null;
        if (!player.m_customData.TryGetValue(Key(index), out string raw))
        {
            return false;
        }
        string[] parts = raw.Split(Separator);
        looks = parts.Length > 0 && parts[0].Length > 0 ? parts[0] : null;
        dyes = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null;
        return true;
    }

    /// <summary>
    /// The per-piece looks recorded for a slot, in <paramref name="pieces"/>
    /// order — null where the preset has none.
    /// </summary>
    internal static string?[] LooksOf(Player player, int index, Transmog.Piece[] pieces)
    {
        string?[] result = new string?[pieces.Length];
        if (!TryRead(player, index, out string? raw, out _) || raw == null)
        {
            return result;
        }
        Dictionary<string, string> parsed = new();
        // Looks are "piece=value" entries joined by ';'. Entries without exactly one '=' or with
        // an empty value are dropped, and a repeated piece keeps its last value.
        foreach (string entry in raw.Split(';'))
        {
            string[] kv = entry.Split('=');
            if (kv.Length == 2 && kv[1].Length > 0)
            {
                parsed[kv[0]] = kv[1];
            }
        }
        for (int i = 0; i < pieces.Length; i++)
        {
            // A piece missing from the preset stays null, because TryGetValue writes the default.
            parsed.TryGetValue(pieces[i].ToString(), out result[i]);
        }
        return result;
    }

    /// <summary>
    /// Whether the preset carries any colours at all.
    /// </summary>
    internal static bool HasColors(Player player, int index)
    {
        // A preset saved with an empty dye string reports no colours even though the slot exists.
        return TryRead(player, index, out _, out string? dyes) && dyes != null;
    }
}
