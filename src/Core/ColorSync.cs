using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using BraneNo.Patches;
using UnityEngine;

namespace BraneNo.Core;

// Shares a player's Gearhold dye state across clients. The state is owner-
// written into the player's own ZDO, so it replicates through the normal
// object-sync path. Everything hangs off that one ZDO:
//
//   * local player → write our own state into our ZDO;
//   * every other player → recolour their set from their ZDO, so we see their
//     chosen colours rather than our own.
internal static class ColorSync
{
    // One shared key holds the state of every piece, rather than one per piece.
    //
    //   <version>;<Piece>=<h>,<s>,<v>[|<h>,<s>,<v>...];<Piece>=...
    //
    // Anything longer than MaxLength is sent as empty and ignored on receipt.
    internal const string ZdoKey = "BraneNo.Colors";
    /// <summary>
    /// Parse ignores any string whose first field differs from this, so clients using different
    /// values see no colours from each other.
    /// </summary>
    private const string Version = "1";

    const int MaxLength = 2048;
    const int MaxZones = 8;

    // Weapons and the shield ride as four entries under keys distinct from any
    // Transmog.Piece name, present only when a dye, glow or shine is written.
    //
    // R/L are the right/left hand items, RB/LB the hidden ones (or the holster).
    internal const int Right = 0;
    internal const int Left = 1;
    internal const int RightBack = 2;
    internal const int LeftBack = 3;
    /// <summary>
    /// Indexed by Right, Left, RightBack and LeftBack, so this order must match those constants.
    /// </summary>
    static readonly string[] s_weaponKeys = { "R", "L", "RB", "LB" };

    static float s_nextSend;
    /// <summary>
    /// The last string written. Together with the ZDO's current value, it lets Send skip an
    /// unchanged write.
    /// </summary>
    static string s_sent;

    static readonly Dictionary<Player, Record> s_records = new();
    static readonly List<Player> s_gone = new();

    /// <summary>
    /// One remote player's parsed state. Raw keeps the source string so that Receive can detect a
    /// change.
    /// </summary>
    internal sealed class Record
    {
        internal int Id;
        internal string Raw = "";
        internal readonly Dictionary<string, DyeValue[]> Pieces = new();
        internal readonly WeaponColors[] Weapons = new WeaponColors[4];

        internal Record()
        {
            for (int i = 0; i < Weapons.Length; i++)
                Weapons[i].Dyes = new[] { default(DyeValue) };
        }

        internal DyeValue[] Piece(Transmog.Piece piece)
        {
            DyeValue[] zones;
            // A missing or empty piece reads as one neutral zone, the same as Dye.GetZones gives
            // for the local player.
            return Pieces.TryGetValue(piece.ToString(), out zones) && zones.Length != 0
                ? zones
                : new[] { default(DyeValue) };
        }

        internal WeaponColors Weapon(int index) => Weapons[index];
    }

    internal struct WeaponColors
    {
        public DyeValue[] Dyes;
        public GlowValue Glow;
        public GlowValue Shine;
    }

    // Serialises the player's dyed pieces and held weapons into the ZDO format.
    internal static string Build(Player player)
    {
        var sb = new System.Text.StringBuilder();
        foreach (Transmog.Piece piece in System.Enum.GetValues(typeof(Transmog.Piece)))
        {
            if (!Dye.IsDyed(player, piece)) continue;
            string zones = string.Join("|",
                Dye.GetZones(player, piece).Select(z => z.ToString()));
            sb.Append(';').Append(piece).Append('=').Append(zones);
        }

        // The hidden hands fall back to whatever sits in the holster slot.
        var holster = Equipment.ItemIn(player, GearSlot.Holster);
        AppendWeapon(sb, Right, Access.RightItem(player));
        AppendWeapon(sb, Left, Access.LeftItem(player));
        // Both hidden hands can resolve to the same holster item.
        AppendWeapon(sb, RightBack, Access.HiddenRightItem(player) ?? holster);
        AppendWeapon(sb, LeftBack, Access.HiddenLeftItem(player) ?? holster);

        // sb starts with ';', so a result reads like "1;Chest=10,0,0|#FF0000". With nothing to
        // write, the result is "" rather than a bare version.
        return sb.Length == 0 ? "" : Version + sb;
    }

    static void AppendWeapon(System.Text.StringBuilder sb, int index, ItemDrop.ItemData item)
    {
        if (item == null || !Transmog.IsWeapon(item)) return;
        string dye = Dye.ReadItem(item) ?? "";
        string glow = Glow.Get(item).ToString();
        string shine = Glow.GetShine(item).ToString();
        // An item with no dye, glow or shine adds no entry, and the receiver keeps the neutral
        // default for that slot.
        if (dye.Length == 0 && glow.Length == 0 && shine.Length == 0) return;
        sb.Append(';').Append(s_weaponKeys[index])
            .Append('=').Append(dye)
            .Append('~').Append(glow)
            .Append('~').Append(shine);
    }

    // Write under our own key, and write an empty string for a player wearing
    // nothing dyed rather than removing the entry.
    static void Send(Player player)
    {
        var znv = player.GetComponent<ZNetView>();
        var zdo = znv != null && znv.IsValid() && znv.IsOwner() ? znv.GetZDO() : null;
        if (zdo == null) return;

        string raw = Build(player);
        // An oversized state is replaced by "", so others see this player's gear undyed rather
        // than a truncated string.
        if (raw.Length > MaxLength) raw = "";
        // Checking the ZDO as well as s_sent rewrites the value if the ZDO no longer holds what we
        // last wrote.
        if (raw == s_sent && zdo.GetString(ZdoKey, "") == raw) return;

        zdo.Set(ZdoKey, raw);
        s_sent = raw;
    }

    internal static bool TryGet(Player player, out Record record)
    {
        record = null;
        // The local player is never served from these records. Its colours come from its own
        // custom data.
        return player != null && player != Player.m_localPlayer
            && s_records.TryGetValue(player, out record) && record != null;
    }

    // Read every other player's ZDO and recolour those whose state changed,
    // then drop the records of players who left.
    static void Receive(Player me)
    {
        bool showOthers = Plugin.ShowOthersColors.Value;

        foreach (var player in Player.GetAllPlayers())
        {
            if (player == null || player == me) continue;

            string raw = "";
            if (showOthers)
            {
                var znv = player.GetComponent<ZNetView>();
                var zdo = znv != null && znv.IsValid() ? znv.GetZDO() : null;
                // With ShowOthersColors off, every player reads as "". That replaces their records
                // with empty ones and renders them undyed.
                raw = zdo != null ? zdo.GetString(ZdoKey, "") : "";
            }

            // Reparse only when the stored string changed.
            s_records.TryGetValue(player, out var known);
            // With a record, skip an unchanged string. Without one, skip an empty string, so
            // players who never dyed anything get no record.
            if (known != null ? known.Raw == raw : raw.Length == 0) continue;

            var record = Parse(raw);
            // Kept so texture state can be released by id after the Player object is destroyed.
            record.Id = player.GetInstanceID();
            s_records[player] = record;

            // The record is kept even when there is no renderer yet.
            var rig = player.GetComponent<VisEquipment>();
            if (rig == null) continue;

            // This call sits outside the try, so its failure aborts the whole pass and reaches
            // Tick's handler.
            DyeRenderer.ApplyTo(player, rig);
            try
            {
                // GlowRenderer reads s_records, so it must run after the
                // dictionary holds this new Record.
                GlowRenderer.ApplyTo(player, rig);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Gearhold weapon glow failed: " + e);
            }
        }

        // Drop players who left, without touching a collection mid-iteration.
        s_gone.Clear();
        foreach (var player in s_records.Keys)
            if (player == null) s_gone.Add(player);
        foreach (var player in s_gone)
        {
            if (s_records.TryGetValue(player, out var gone))
                TextureDye.Forget(gone.Id);
            s_records.Remove(player);
        }
    }

    // Parse one ZDO string into its pieces → zones mapping.
    internal static Record Parse(string raw)
    {
        var record = new Record { Raw = raw ?? "" };
        // Raw is kept even when the string is rejected, so an oversized or malformed string is not
        // reparsed every tick.
        if (string.IsNullOrEmpty(raw) || raw.Length > MaxLength) return record;

        var entries = raw.Split(';');
        // Build always writes the version as the first field.
        if (entries.Length == 0 || entries[0] != Version) return record;

        for (int i = 1; i < entries.Length; i++)
        {
            int eq = entries[i].IndexOf('=');
            // Skips entries with no '=' or with an empty key.
            if (eq <= 0) continue;
            string key = entries[i].Substring(0, eq);
            string value = entries[i].Substring(eq + 1);

            int weaponIndex = System.Array.IndexOf(s_weaponKeys, key);
            if (weaponIndex >= 0)
            {
                // dyes ~ glow ~ shine
                var ws = value.Split('~');
                // Any other count leaves the slot at its neutral default.
                if (ws.Length == 3)
                {
                    record.Weapons[weaponIndex] = new WeaponColors
                    {
                        Dyes = ParseDyes(ws[0]),
                        Glow = GlowValue.Parse(ws[1]),
                        Shine = GlowValue.Parse(ws[2]),
                    };
                }
            }
            else if (System.Enum.IsDefined(typeof(Transmog.Piece), key))
                record.Pieces[key] = ParseDyes(value);
        }

        return record;
    }

    // Parses up to MaxZones zone colours; never returns an empty array.
    static DyeValue[] ParseDyes(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return new[] { default(DyeValue) };
        // Zones beyond MaxZones are dropped, so ten zones keep the first eight.
        var dyes = raw.Split('|').Take(MaxZones).Select(DyeValue.Parse).ToArray();
        return dyes.Length == 0 ? new[] { default(DyeValue) } : dyes;
    }

    static void ReapplyAll(Player me)
    {
        DyeRenderer.Apply(me);
        foreach (var kv in s_records)
        {
            // Destroyed players still held as keys compare null and are skipped.
            var rig = kv.Key != null ? kv.Key.GetComponent<VisEquipment>() : null;
            if (rig != null) DyeRenderer.ApplyTo(kv.Key, rig);
        }
    }

    internal static void Tick(Player me)
    {
        if (Time.unscaledTime < s_nextSend) return;
        // unscaledTime ignores the time scale, so syncing keeps its half-second pace while the
        // game is paused or slowed.
        s_nextSend = Time.unscaledTime + 0.5f;
        try
        {
            if (DyeTuning.Tick()) ReapplyAll(me);
            Send(me);
            Receive(me);
        }
        catch (System.Exception e)
        {
            // After a failure, the next attempt waits five seconds instead of half a second.
            s_nextSend = Time.unscaledTime + 5f;
            Plugin.Log.LogError("Gearhold colour sync failed: " + e);
        }
    }
}
