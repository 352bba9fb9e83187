using UnityEngine;

namespace BraneNo.Core;

/// <summary>
/// sRGB to and from Oklab in single precision.
/// </summary>
/// <remarks>
/// Both sRGB transfer curves are tabled: the decode for each of the 256 byte
/// values, the encode over the clamped linear range in 4096 steps.
/// </remarks>
internal static class Oklab
{
    /// <summary>
    /// Both tables are built once at type initialisation, before any conversion runs.
    /// </summary>
    private static readonly float[] s_linear = BuildLinear();
    private static readonly byte[] s_srgb = BuildSrgb();

    private static float[] BuildLinear()
    {
        float[] table = new float[256];
        for (int i = 0; i < 256; i++)
        {
            float c = i / 255f;
            // Below the threshold the curve is linear. For example, byte 10 gives c = 0.0392,
            // which decodes to 0.0392 / 12.92 ≈ 0.00304.
            table[i] = c <= 0.04045f
                ? c / 12.92f
                : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f);
        }
        return table;
    }

    private static byte[] BuildSrgb()
    {
        const int steps = 4096;
        // steps + 1 entries so that linear 1.0 maps to index 4096 and still has an entry.
        byte[] table = new byte[steps + 1];
        for (int i = 0; i <= steps; i++)
        {
            float c = i / (float)steps;
            float y = c <= 0.0031308f ? c * 12.92f : 1.055f * Mathf.Pow(c, 1f / 2.4f) - 0.055f;
            table[i] = (byte)Mathf.Clamp(Mathf.RoundToInt(y * 255f), 0, 255);
        }

        return table;
    }

    internal static void FromRgb(byte r, byte g, byte b, out float L, out float a, out float bb)
    {
        float rl = s_linear[r];
        float gl = s_linear[g];
        float bl = s_linear[b];

        // Linear RGB goes to LMS, then a cube root. Cbrt maps zero or negative sums to 0 instead
        // of taking a root of them.
        float lp = Cbrt(0.4122214708f * rl + 0.5363325363f * gl + 0.0514459929f * bl);
        float mp = Cbrt(0.2119034982f * rl + 0.6806995451f * gl + 0.1073969566f * bl);
        float sp = Cbrt(0.0883024619f * rl + 0.2817188376f * gl + 0.6299787005f * bl);

        L = 0.2104542553f * lp + 0.7936177850f * mp - 0.0040720468f * sp;
        a = 1.9779984951f * lp - 2.4285922050f * mp + 0.4505937099f * sp;
        bb = 0.0259040371f * lp + 0.7827717662f * mp - 0.8086757660f * sp;
    }

    /// <summary>
    /// Quantises each clamped channel to a byte before converting.
    /// </summary>
    internal static void FromColor(Color c, out float L, out float a, out float bb)
    {
        // Out-of-range channels clip before rounding, e.g. r = 1.2 becomes 255 and r = -0.1
        // becomes 0.
        FromRgb(
            (byte)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f),
            (byte)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f),
            (byte)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f),
            out L, out a, out bb);
    }

    internal static void ToRgb(float L, float a, float bb, out byte r, out byte g, out byte b)
    {
        float lp = L + 0.3963377774f * a + 0.2158037573f * bb;
        float mp = L - 0.1055613458f * a - 0.0638541728f * bb;
        float sp = L - 0.0894841775f * a - 1.2914855480f * bb;

        // Cubing undoes the cube root taken in FromRgb.
        lp *= lp * lp;
        mp *= mp * mp;
        sp *= sp * sp;

        r = Encode(+4.0767416621f * lp - 3.3077115913f * mp + 0.2309699292f * sp);
        g = Encode(-1.2684380046f * lp + 2.6097574011f * mp - 0.3413193965f * sp);
        b = Encode(-0.0041960863f * lp - 0.7034186147f * mp + 1.7076147010f * sp);
    }

    /// <summary>
    /// Clamps a linear value to 0..1 and looks up its sRGB byte in the
    /// 4096-step table.
    /// </summary>
    private static byte Encode(float linear)
    {
        // Rounds to the nearest step, e.g. linear 0.5 gives index 2048. The clamp keeps the index
        // within 0..4096, so out-of-gamut channels clip individually.
        int index = (int)(Mathf.Clamp01(linear) * 4096f + 0.5f);
        return s_srgb[index];
    }

    private static float Cbrt(float x)
    {
        // Mathf.Pow with a negative base gives NaN, so non-positive input returns 0.
        return x > 0f ? Mathf.Pow(x, 1f / 3f) : 0f;
    }
}
