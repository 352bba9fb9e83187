/*
 * Keeps a player's gearhold data in the player's string custom-data map, under keys that begin
 * with "BraneNo.": a compact state record, one encoded entry per set, a journal describing a
 * switch between two sets, and quarantined copies of entries that failed to read. A per-player
 * Ready flag lives only in memory, in a weak table whose entry goes away with the player. The two
 * Fingerprint overloads build strings in the same format, one from live items and one from stored
 * records, so the two can be compared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace BraneNo.Core
{
    internal static class GearholdState
    {
        internal const string KeyPrefix = "BraneNo.";
        private const string StateKey = KeyPrefix + "State";
        private const string JournalKey = KeyPrefix + "Journal";
        private const string QuarantinePrefix = KeyPrefix + "Quarantine.";
        internal static string SetKey(int index) => KeyPrefix + "Set." + index;

        /// <summary>
        /// Weakly keyed, so holding a player here does not keep it alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, Runtime> s_runtime = new ConditionalWeakTable<Player, Runtime>();

        internal static string JournalKeyName => JournalKey;

        private sealed class Runtime
        {
            public bool Ready;
        }

        /// <summary>
        /// A null player reads as not ready; a player seen for the first time gets a fresh entry
        /// whose flag is false.
        /// </summary>
        internal static bool IsReady(Player player) =>
            player != null && s_runtime.GetOrCreateValue(player).Ready;

        internal static void SetReady(Player player, bool ready) =>
            s_runtime.GetOrCreateValue(player).Ready = ready;

        internal static int ActiveSet(Player player) => ReadState(player).Active;

        internal struct State { public int Active; public int GridRows; public int HiddenRows; }

        /// <summary>
        /// A missing key gives all zeros. Parts are "name=number" separated by ';'; malformed parts
        /// and unknown names, including the "v" written by WriteState, are skipped.
        /// </summary>
        internal static State ReadState(Player player)
        {
            var result = default(State);
            if (player.m_customData.TryGetValue(StateKey, out string text))
            {
                int legacySelf = 0, legacyHidden = 0;
                foreach (string part in text.Split(';'))
                {
                    string[] pair = part.Split('=');
                    if (pair.Length != 2 || !int.TryParse(pair[1], out int number)) continue;
                    switch (pair[0])
                    {
                        // Clamped so the active set index stays within 0 to 2.
                        case "a": result.Active = Math.Max(0, Math.Min(2, number)); break;
                        case "r": result.GridRows = number; break;
                        case "g": result.HiddenRows = number; break;
                        case "s": legacySelf = number; break;
                        case "h": legacyHidden = number; break;
                    }
                }
                // When "r" is absent or not positive, "s" and "h" are summed instead: "s=2;h=1"
                // gives GridRows 3.
                if (result.GridRows <= 0 && legacySelf + legacyHidden > 0)
                    result.GridRows = legacySelf + legacyHidden;
            }
            return result;
        }

        internal static void WriteState(Player player, State state) =>
            player.m_customData[StateKey] = "v=3;a=" + state.Active + ";r=" + state.GridRows + ";g=" + state.HiddenRows;

        /// <summary>
        /// A missing or empty entry is not an error: it reads as an empty package and returns true.
        /// On a decode failure the package is null and the error comes from SetPackage.TryDecode.
        /// </summary>
        internal static bool TryReadSet(Player player, int index, out SetPackage package, out string error)
        {
            error = null;
            if (!player.m_customData.TryGetValue(SetKey(index), out string text) || string.IsNullOrEmpty(text))
            {
                package = new SetPackage { SetIndex = index };
                return true;
            }
            if (!SetPackage.TryDecode(text, out package, out error))
            {
                package = null;
                return false;
            }
            package.SetIndex = index;
            return true;
        }

        internal static void WriteSet(Player player, SetPackage package)
        {
            // An empty set leaves no entry behind, which TryReadSet reads back as the same empty
            // set.
            if (package.IsEmpty) player.m_customData.Remove(SetKey(package.SetIndex));
            else player.m_customData[SetKey(package.SetIndex)] = package.Encode();
        }

        /// <summary>
        /// Moves an entry aside rather than deleting it, so the next read sees nothing under the
        /// key. The key is expected to begin with KeyPrefix; only the rest is kept, so
        /// "BraneNo.Set.1" becomes "BraneNo.Quarantine.&lt;stamp&gt;.Set.1".
        /// </summary>
        internal static void Quarantine(Player player, string key, string reason)
        {
            if (!player.m_customData.TryGetValue(key, out string text)) return;
            var stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
            // '|' separates the reason from the stored text, so it cannot appear inside the
            // reason.
            string cleanReason = reason.Replace('|', '/');
            player.m_customData[QuarantinePrefix + stamp + "." + key.Substring(KeyPrefix.Length)] = cleanReason + "|" + text;
            player.m_customData.Remove(key);
            Plugin.Log.LogError("Quarantined " + key + " -> " + QuarantinePrefix + stamp + "." + key.Substring(KeyPrefix.Length) + ": " + reason);
        }

        internal static int QuarantineCount(Player player) =>
            player.m_customData.Keys.Count(k => k.StartsWith(QuarantinePrefix, StringComparison.Ordinal));

        internal sealed class Journal
        {
            public int From, To;
            public string OutFingerprint, InFingerprint;
            public string OutPackage, InPackage;
        }

        internal static void WriteJournal(Player player, Journal journal)
        {
            // The leading 1 is a format number; TryReadJournal reads it and discards it, then
            // reads the other fields in this same order.
            var package = new ZPackage();
            package.Write(1);
            package.Write(journal.From);
            package.Write(journal.To);
            package.Write(journal.OutFingerprint);
            package.Write(journal.InFingerprint);
            package.Write(journal.OutPackage ?? "");
            package.Write(journal.InPackage ?? "");
            player.m_customData[JournalKey] = package.GetBase64();
        }

        internal static void ClearJournal(Player player) => player.m_customData.Remove(JournalKey);

        /// <summary>
        /// present reports whether the key exists even when its text cannot be parsed, so a caller
        /// can tell an absent journal from an unreadable one.
        /// </summary>
        internal static bool TryReadJournal(Player player, out Journal journal, out bool present)
        {
            journal = null;
            present = player.m_customData.TryGetValue(JournalKey, out string text);
            if (!present) return false;
            try
            {
                var package = new ZPackage(text);
                package.ReadInt();
                journal = new Journal
                {
                    From = package.ReadInt(), To = package.ReadInt(),
                    OutFingerprint = package.ReadString(), InFingerprint = package.ReadString(),
                    OutPackage = package.ReadString(), InPackage = package.ReadString()
                };
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Unreadable switch journal: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Each item becomes "prefabHash:stack:quality:x:y", with the position in logical grid
        /// terms; the entries are sorted ordinally so the result does not depend on the order of
        /// the items.
        /// </summary>
        internal static string Fingerprint(Player player, IEnumerable<ItemDrop.ItemData> items) =>
            string.Join(",", items.Select(i =>
            {
                Vector2i grid = Topology.ToLogical(player, i.m_gridPos);
                return (i.m_dropPrefab != null ? i.m_dropPrefab.name.GetStableHashCode() : 0)
                    + ":" + i.m_stack + ":" + i.m_quality + ":" + grid.x + ":" + grid.y;
            }).OrderBy(s => s, StringComparer.Ordinal));

        /// <summary>
        /// Records that did not parse are left out; the stored grid position is used as it stands.
        /// </summary>
        internal static string Fingerprint(IEnumerable<ItemRecord> records) =>
            string.Join(",", records.Where(r => r.Parsed).Select(r =>
                r.PrefabHash + ":" + r.Header.m_stack + ":" + r.Header.m_quality + ":" + r.Header.m_gridPos.x + ":" + r.Header.m_gridPos.y)
                .OrderBy(s => s, StringComparer.Ordinal));
    }
}
