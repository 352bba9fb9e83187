/*
 * Packs one set's serialized item records into a base64 string and reads them back. Encode nests
 * an inner package (payload header, structure number, set index, record count, records) inside an
 * outer one (header, Format, payload bytes, SHA-256 of the payload). TryDecode reads the same
 * fields in the same order. It stops at the first header, format, checksum or count it rejects and
 * returns the reason in error.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BraneNo.Core;

/// <summary>
/// The transfer container for one set's inventory.
///
/// The payload is carried as base64 text, the checksum says whether the copy
/// arrived intact, and the format number is checked before trusting a
/// single byte of it.
/// </summary>
internal sealed class SetPackage
{
    /// <summary>
    /// Magic tags the outer wrapper and PayloadMagic the inner payload; TryDecode rejects a string
    /// whose tag differs from either.
    /// </summary>
    private const string Magic = "MGH";
    private const string PayloadMagic = "MGH-SET";
    internal const int Format = 1;

    public int SetIndex;
    public List<byte[]> Records = [];
    public bool IsEmpty => Records.Count == 0;

    public string Encode()
    {
        ZPackage inner = new();
        inner.Write(PayloadMagic);
        inner.Write(1); // payload structure, independent of the item format
        inner.Write(SetIndex);
        inner.Write(Records.Count);
        foreach (byte[] record in Records)
        {
            inner.Write(record);
        }
        byte[] payload = inner.GetArray();

        ZPackage outer = new();
        outer.Write(Magic);
        outer.Write(Format);
        outer.Write(payload);
        outer.Write(Hash(payload));
        return outer.GetBase64();
    }

    public static bool TryDecode(string encoded, out SetPackage? package, out string? error)
    {
        package = null;
        error = null;
        try
        {
            ZPackage outer = new(encoded);
            if (outer.ReadString() != Magic)
            {
                error = "unknown package header";
                return false;
            }
            int format = outer.ReadInt();
            // Older formats are accepted; only a number above Format is refused.
            if (format > Format)
            {
                error = "package format " + format + " is newer than this mod version";
                return false;
            }
            byte[] payload = outer.ReadByteArray();
            // The hash is recomputed over the payload bytes as read and compared byte for byte
            // with the stored one before the inner package is opened.
            if (!SameBytes(outer.ReadByteArray(), Hash(payload)))
            {
                error = "checksum mismatch";
                return false;
            }

            ZPackage inner = new(payload);
            if (inner.ReadString() != PayloadMagic)
            {
                error = "unknown payload header";
                return false;
            }
            // The payload structure number written by Encode is read only to move past it.
            inner.ReadInt();
            SetPackage result = new() { SetIndex = inner.ReadInt() };
            int count = inner.ReadInt();
            // The count is checked before the loop reads any record, so a negative or oversized
            // value stops decoding early.
            if (count < 0 || count > 4096)
            {
                error = "implausible record count " + count;
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                result.Records.Add(inner.ReadByteArray());
            }
            package = result;
            return true;
        }
        catch (Exception e)
        {
            // Any exception while reading, such as running past the end of the data, comes back as
            // an error instead of escaping.
            error = "unreadable package: " + e.Message;
            return false;
        }
    }

    private static byte[] Hash(byte[] bytes)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        return sha.ComputeHash(bytes);
    }

    private static bool SameBytes(byte[] a, byte[] b)
    {
        if (a == null || b == null || a.Length != b.Length)
        {
            return false;
        }
        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }
        return true;
    }
}
