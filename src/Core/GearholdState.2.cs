/*
 * Keeps the mod's per-player data as strings in Player.m_customData under keys beginning with
 * KeyPrefix. These hold a small state line, one encoded SetPackage per set index, a switch
 * journal, and quarantined copies of unreadable values. A readiness flag lives in memory beside
 * each Player object and is never written to the custom data. Readers treat absent keys as
 * defaults or empty sets, and writers remove a key rather than store an empty value. The two
 * Fingerprint overloads build comparable strings from live items and from stored records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace BraneNo.Core
{
    /// Everything the mod stores on the player lives under BraneNo.*.
    internal static class GearholdState
    {
        internal const string KeyPrefix = "BraneNo.";
        private const string StateKey = KeyPrefix + "State";
        private const string JournalKey = KeyPrefix + "Journal";
        /// <summary>
        /// Quarantined copies get this prefix plus a timestamp and the original key's suffix, so
        /// they never collide with live keys and QuarantineCount can find them.
        /// </summary>
        private const string QuarantinePrefix = KeyPrefix + "Quarantine.";

        /// <summary>
        /// Each set lives under its own key; for example, index 2 gives BraneNo.Set.2.
        /// </summary>
        internal static string SetKey(int index) { return KeyPrefix + "Set." + index; }

        private sealed class Runtime
        {
            public bool Ready;
        }
        /// <summary>
        /// Weak keys let a runtime entry disappear together with its Player; GetOrCreateValue makes
        /// an entry with Ready false the first time a player is seen.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, Runtime> s_runtime =
            new ConditionalWeakTable<Player, Runtime>();

        // Whether this is safe to read. Local to this player instance.
        internal static bool IsReady(Player player)
        {
            return player != null && s_runtime.GetOrCreateValue(player).Ready;
        }

        internal static void SetReady(Player player, bool ready) { s_runtime.GetOrCreateValue(player).Ready = ready; }

        /// <summary>
        /// Reads the stored line on every call; with no state key, the default State gives set 0.
        /// </summary>
        internal static int ActiveSet(Player player)
        {
            return ReadState(player).Active;
        }

        internal struct State { public int Active; public int GridRows, HiddenRows; }

        /// <summary>
        /// Parses semicolon-separated key=value pairs; a pair that doesn't split into exactly two
        /// parts, or whose value isn't an integer, is skipped, and unknown keys such as v are
        /// ignored.
        /// </summary>
        internal static State ReadState(Player player)
        {
            var s = new State();
            string raw;
            if (player.m_customData.TryGetValue(StateKey, out raw))
            {
                // For example, s=4;h=2 with no r yields GridRows 6; an r above zero wins over the
                // legacy pair.
                int legacySeen = 0, legacyHidden = 0;
                foreach (var part in raw.Split(';'))
                {
                    var kv = part.Split('=');
                    int v;
                    if (kv.Length != 2 || !int.TryParse(kv[1], out v)) continue;
                    switch (kv[0])
                    {
                        // Active is clamped to 0..2, so a=5 reads as 2 and a=-1 as 0.
                        case "a": s.Active = Math.Max(0, Math.Min(2, v)); break;
                        case "r": s.GridRows = v; break;       // v3: authoritative
                        case "g": s.HiddenRows = v; break;
                        case "s": legacySeen = v; break;       // older states
                        case "h": legacyHidden = v; break;
                    }
                }
                // Older states recorded seen and hidden rows separately; their
                // sum is the grid.
                if (s.GridRows <= 0 && legacySeen + legacyHidden > 0)
                    s.GridRows = legacySeen + legacyHidden;
            }
            return s;
        }

        internal static void WriteState(Player player, State state)
        {
            // Always writes the v=3 form with r and g, so legacy s and h fields are dropped on the
            // next write; Active is written unclamped and clamped again by ReadState.
            player.m_customData[StateKey] = "v=3;a=" + state.Active
                + ";r=" + state.GridRows + ";g=" + state.HiddenRows;
        }

        /// <summary>
        /// A missing or empty key is not an error: it returns true with an empty package. Only a
        /// stored value that fails to decode returns false, with package null and error set.
        /// </summary>
        internal static bool TryReadSet(Player player, int index, out SetPackage package,
            out string error)
        {
            error = null;
            string raw;
            if (!player.m_customData.TryGetValue(SetKey(index), out raw) || String.IsNullOrEmpty(raw))
            {
                package = new SetPackage { SetIndex = index }; // empty set
                return true;
            }
            if (!SetPackage.TryDecode(raw, out package, out error)) { package = null; return false; }
            package.SetIndex = index;
            return true;
        }

        internal static void WriteSet(Player player, SetPackage package)
        {
            // Empty sets remove their key instead of storing an encoded empty package; TryReadSet
            // reads the absent key back as an empty set.
            if (package.IsEmpty)
            {
                player.m_customData.Remove(SetKey(package.SetIndex));
                return;
            }
            player.m_customData[SetKey(package.SetIndex)] = package.Encode();
        }

        /// Set aside unreadable data rather than overwrite it, so the bytes
        /// can be inspected afterwards.
        internal static void Quarantine(Player player, string key, string reason)
        {
            string value;
            if (!player.m_customData.TryGetValue(key, out value)) return;
            // The target drops KeyPrefix's length from the start of key, so key is expected to
            // begin with it; the millisecond UTC stamp keeps repeated quarantines of the same key
            // apart.
            string target = QuarantinePrefix + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff")
                + "." + key.Substring(KeyPrefix.Length);
            // The reason comes first and the original value follows the first bar; bars in the
            // reason become slashes so that split point stays unambiguous.
            player.m_customData[target] = reason.Replace('|', '/') + "|" + value;
            // Once removed, the next read sees an absent key, for a set an empty one, instead of
            // the same bad bytes.
            player.m_customData.Remove(key);
            Plugin.Log.LogError("Quarantined " + key + " -> " + target + ": " + reason);
        }

        internal static int QuarantineCount(Player player)
        {
            return player.m_customData.Keys.Count(k => k.StartsWith(QuarantinePrefix, StringComparison.Ordinal));
        }

        /// <summary>
        /// A set switch in progress: the sets involved, their fingerprints and
        /// their packages.
        /// </summary>
        internal sealed class Journal
        {
            public int From, To;
            public string OutFingerprint, InFingerprint;
            public string OutPackage, InPackage;
        }

        internal static void WriteJournal(Player player, Journal journal)
        {
            var p = new ZPackage();
            // Field order must match TryReadJournal; the leading 1 is a layout number that the
            // reader skips without checking.
            p.Write(1); p.Write(journal.From); p.Write(journal.To);
            p.Write(journal.OutFingerprint); p.Write(journal.InFingerprint);
            // Null packages are stored as empty strings, so they read back as empty rather than
            // null.
            p.Write(journal.OutPackage ?? ""); p.Write(journal.InPackage ?? "");
            player.m_customData[JournalKey] = p.GetBase64();
        }

        internal static void ClearJournal(Player player)
        {
            player.m_customData.Remove(JournalKey);
        }

        /// Present but unreadable is not the same as absent, so both are
        /// reported.
        internal static bool TryReadJournal(Player player, out Journal journal, out bool present)
        {
            journal = null;
            string raw;
            present = player.m_customData.TryGetValue(JournalKey, out raw);
            if (!present) return false;
            // Truncated or malformed data throws inside ZPackage; the exception is logged and
            // reported as false with journal null, while present stays true.
            try
            {
                var p = new ZPackage(raw);
                p.ReadInt();
                journal = new Journal { From = p.ReadInt(), To = p.ReadInt(),
                    OutFingerprint = p.ReadString(), InFingerprint = p.ReadString(),
                    OutPackage = p.ReadString(), InPackage = p.ReadString() };
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Unreadable switch journal: " + e.Message);
                return false;
            }
        }

        internal static string JournalKeyName { get { return JournalKey; } }

        // Verification must not depend on enumeration order, so both sides
        // sort what they saw before anything compares. Live positions are
        // taken in logical coordinates, the unit the stored side uses.
        internal static string Fingerprint(Player player, IEnumerable<ItemDrop.ItemData> items)
        {
            // Each item becomes prefabHash:stack:quality:x:y, with hash 0 when there is no drop
            // prefab; ordinal sorting makes the joined string independent of item order.
            return String.Join(",", items.Select(i =>
            {
                var lp = Topology.ToLogical(player, i.m_gridPos);
                return (i.m_dropPrefab != null ? i.m_dropPrefab.name.GetStableHashCode() : 0) + ":" + i.m_stack
                    + ":" + i.m_quality + ":" + lp.x + ":" + lp.y;
            }).OrderBy(s => s, StringComparer.Ordinal));
        }

        // Same sort on the stored side, for the same reason.
        internal static string Fingerprint(IEnumerable<ItemRecord> records)
        {
            // Records that failed to parse are left out, and their stored grid positions are used
            // as they are; both overloads must emit the same field order for their strings to
            // compare equal.
            return String.Join(",", records.Where(r => r.Parsed).Select(r =>
                r.PrefabHash + ":" + r.Header.m_stack + ":" + r.Header.m_quality
                + ":" + r.Header.m_gridPos.x + ":" + r.Header.m_gridPos.y)
                .OrderBy(s => s, StringComparer.Ordinal));
        }
    }
}
