/*
 * Turns a set's item records into a versioned, checksummed base64 string and back. Encode nests an
 * inner payload inside an outer frame whose SHA-256 hash covers exactly the payload bytes.
 * TryDecode checks the outer header, format and hash before reading the payload. Any failure,
 * whether thrown or detected, becomes false with an error message rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace BraneNo.Core
{
    /// <summary>
    /// A set's items as framed records, wrapped with a header, a format number
    /// and a SHA-256 checksum, and stored as base64.
    /// </summary>
    internal sealed class SetPackage
    {
        private const string Magic = "MGH";
        private const string PayloadMagic = "MGH-SET";
        internal const int Format = 1;

        public int SetIndex;
        /// <summary>
        /// Emptiness depends only on the record list; WriteSet uses it to drop the key.
        /// </summary>
        public bool IsEmpty { get { return Records.Count == 0; } }
        public List<byte[]> Records = new List<byte[]>();

        public string Encode()
        {
            var payload = new ZPackage();
            payload.Write(PayloadMagic);
            payload.Write(Format);
            payload.Write(SetIndex);
            payload.Write(Records.Count);
            // Each record is written as a length-prefixed byte array, matching ReadByteArray on
            // decode.
            foreach (var r in Records) payload.Write(r);
            byte[] bytes = payload.GetArray();
            var outer = new ZPackage();
            outer.Write(Magic);
            outer.Write(Format);
            outer.Write(bytes);
            outer.Write(Hash(bytes));
            return outer.GetBase64();
        }

        public static bool TryDecode(string encoded, out SetPackage package, out string error)
        {
            package = null;
            error = null;
            try
            {
                var outer = new ZPackage(encoded);
                if (outer.ReadString() != Magic) { error = "unknown package header"; return false; }
                int format = outer.ReadInt();
                // Older or equal formats are accepted; only a newer one is refused.
                if (format > Format) { error = "package format " + format + " is newer than this mod version"; return false; }
                byte[] bytes = outer.ReadByteArray();
                byte[] expected = outer.ReadByteArray();
                // The hash is compared before the payload is parsed, so damaged bytes fail here
                // with a clear message.
                if (!SameBytes(expected, Hash(bytes))) { error = "checksum mismatch"; return false; }
                var payload = new ZPackage(bytes);
                if (payload.ReadString() != PayloadMagic) { error = "unknown payload header"; return false; }
                // The inner format number is read and skipped.
                payload.ReadInt();
                var p = new SetPackage { SetIndex = payload.ReadInt() };
                int n = payload.ReadInt();
                // A count outside 0 to 4096 is rejected before the read loop starts.
                if (n < 0 || n > 4096) { error = "implausible record count " + n; return false; }
                for (int i = 0; i < n; i++) p.Records.Add(payload.ReadByteArray());
                package = p;
                return true;
            }
            catch (Exception e) { error = "unreadable package: " + e.Message; return false; }
        }

        private static byte[] Hash(byte[] bytes)
        {
            // A new SHA256 instance is created for each call and disposed afterwards.
            using (var sha = SHA256.Create()) return sha.ComputeHash(bytes);
        }

        private static bool SameBytes(byte[] a, byte[] b)
        {
            // A null array or a length mismatch counts as different.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

    }
}
