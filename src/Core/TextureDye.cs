/*
 * Makes recoloured copies of textures, either with one dye over the whole texture or with a dye
 * per colour zone blended by each pixel's zone weights. Finished textures go into one list keyed
 * by source and a string built from the dye, the tuning version and the coverage mode. A caller
 * opens a pass for an owner with BeginPass; every texture handed out during the pass is pinned to
 * that owner, and EndPass destroys the oldest unpinned entries beyond 32. Per-zone pixel data is
 * cached separately for the four most recent source and zone-set pairs, and target dyes are mapped
 * in Oklab with the numbers held by DyeTuning.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BraneNo.Core
{
    internal static class TextureDye
    {
        private const int MaxSize = 1024;
        private const int CacheSize = 32;
        private const int ZonedCacheSize = 4;
        /// <summary>
        /// Oldest entries sit at the front; new ones are appended, and EndPass trims from the
        /// front.
        /// </summary>
        private static readonly List<(Texture Source, string Dye, Texture2D Result)> s_cache = new List<(Texture, string, Texture2D)>();
        /// <summary>
        /// The dominant colour is cached per source texture and is never trimmed.
        /// </summary>
        private static readonly Dictionary<Texture, Vector3> s_dominant = new Dictionary<Texture, Vector3>();

        internal static void ReleaseZoneData() => s_zoned.Clear();

        // The zone's own hue moves by the dye, so every pixel of a zone lands on the same hue; saturation
        // and value are pushed towards full or towards zero by the dye's percentages.
        internal static Color ShiftHsv(float hue, float saturation, float value, DyeValue dye, float zoneHue)
        {
            float h = zoneHue + dye.Hue / 360f;
            h -= Mathf.Floor(h);
            float sat = dye.Saturation / 100f, val = dye.Brightness / 100f;
            // Positive percentages move towards full and negative ones towards zero: saturation
            // 0.4 at +50 gives 0.7, and at -50 gives 0.2. The same rule applies to value.
            float s = sat >= 0f ? saturation + (1f - saturation) * sat : saturation * (1f + sat);
            float v = val >= 0f ? value + (1f - value) * val : value * (1f + val);
            return Color.HSVToRGB(h, s, v);
        }

        /// <summary>
        /// A target dye returns the target colour whatever the input; a plain shift passes the
        /// colour's own hue as the zone hue, so it acts as an ordinary hue rotation; a neutral dye
        /// returns the colour unchanged.
        /// </summary>
        internal static Color ShiftColor(Color colour, DyeValue dye)
        {
            float h, s, v;
            Color.RGBToHSV(colour, out h, out s, out v);
            if (dye.IsTarget) return dye.TargetColor;
            if (!dye.IsNeutral) return ShiftHsv(h, s, v, dye, h);
            return colour;
        }

        internal static Texture Get(Texture source, DyeValue dye, bool coverage = true)
        {
            // Only target dyes read the DyeTuning numbers, so only their keys carry the version;
            // "m" keeps a result made without coverage apart from one made with it.
            string key = dye + (coverage ? "" : "m") + (dye.IsTarget ? "v" + DyeTuning.Version : "");

            foreach ((Texture s, string d, Texture2D texture) in s_cache)
            {
                // Comparing a destroyed Unity texture with null gives true, so entries already
                // released are skipped.
                if (s == source && d == key && texture != null)
                {
                    s_pinned.Add(texture);
                    return texture;
                }
            }

            Texture2D result = Make(source, dye, coverage);
            s_cache.Add((source, key, result));
            s_pinned.Add(result);
            return result;
        }

        internal static Texture GetZoned(Texture source, ZoneSet zones, DyeValue[] dyes, bool coverage)
        {
            // The zoned key always carries the version, since any of the dyes may be a target; the
            // "z" prefix keeps it apart from single-dye keys.
            string key = "z" + zones.Id + "v" + DyeTuning.Version + (coverage ? "b" : "m")
                + string.Join("|", Array.ConvertAll(dyes, d => d.ToString()));

            foreach ((Texture s, string d, Texture2D texture) in s_cache)
            {
                if (s == source && d == key && texture != null)
                {
                    s_pinned.Add(texture);
                    return texture;
                }
            }

            Texture2D result = MakeZoned(source, zones, dyes, coverage);
            s_cache.Add((source, key, result));
            s_pinned.Add(result);
            return result;
        }

        private static readonly Dictionary<int, HashSet<Texture>> s_pins = new Dictionary<int, HashSet<Texture>>();
        private static HashSet<Texture> s_pinned = new HashSet<Texture>();

        /// <summary>
        /// The owner's set is cleared, so only textures requested since this call stay pinned for
        /// that owner.
        /// </summary>
        internal static void BeginPass(int owner = 0)
        {
            if (!s_pins.TryGetValue(owner, out s_pinned))
                s_pinned = s_pins[owner] = new HashSet<Texture>();
            s_pinned.Clear();
        }

        /// <summary>
        /// Drops an owner's pins, making its textures releasable at the next EndPass.
        /// </summary>
        internal static void Forget(int owner) => s_pins.Remove(owner);

        private static bool Pinned(Texture texture)
        {
            foreach (HashSet<Texture> set in s_pins.Values)
                if (set.Contains(texture))
                    return true;
            return false;
        }

        // Release only beyond the cap, and only textures nothing still holds: each owner keeps its own set,
        // so a state's textures survive as long as it does however many passes pass in between, and two
        // owners cannot release each other's.
        internal static void EndPass()
        {
            // cut skips over pinned entries; after a removal the next entry slides into the same
            // index. With 40 entries and the first 3 pinned, entries from index 3 on are destroyed
            // until 32 remain, so 8 go.
            int cut = 0;
            while (s_cache.Count > CacheSize && cut < s_cache.Count)
            {
                if (Pinned(s_cache[cut].Result)) { cut++; continue; }
                UnityEngine.Object.Destroy(s_cache[cut].Result);
                s_cache.RemoveAt(cut);
            }
        }

        // Read through a render texture, so a texture the CPU cannot read still gives up its pixels,
        // scaled down to at most maxSize on its longer side.
        internal static Texture2D ReadBack(Texture source, int maxSize, bool mipmaps)
        {
            // Only ever scales down: 2048 by 1024 with maxSize 1024 gives scale 0.5 and a 1024 by
            // 512 result, while a smaller texture keeps its size.
            float scale = Mathf.Min(1f, (float)maxSize / Mathf.Max(source.width, source.height));
            int width = Mathf.Max(1, Mathf.RoundToInt(source.width * scale));
            int height = Mathf.Max(1, Mathf.RoundToInt(source.height * scale));
            var temporary = RenderTexture.GetTemporary(width, height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            Graphics.Blit(source, temporary);
            // ReadPixels reads from the active render texture, so the previous one is put back
            // afterwards.
            RenderTexture.active = temporary;
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, mipmaps);
            texture.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temporary);
            return texture;
        }

        // The texture's main colour as hue, saturation and value: the hue is averaged around the circle,
        // weighted towards saturated pixels, and near-black pixels count for little.
        internal static Vector3 Dominant(Texture source)
        {
            if (s_dominant.TryGetValue(source, out Vector3 cached)) return cached;

            Texture2D small = ReadBack(source, 64, false);
            Color32[] pixels = small.GetPixels32();
            UnityEngine.Object.Destroy(small);

            float x = 0f, y = 0f, sat = 0f, val = 0f, total = 0f;
            foreach (Color32 pixel in pixels)
            {
                // Pixels under half alpha do not count.
                if (pixel.a < 128) continue;
                float h, s, v;
                Color.RGBToHSV(pixel, out h, out s, out v);
                // Saturation is floored at 0.05 so grey pixels still count a little, and pixels
                // with value at or below 0.08 count a tenth as much.
                float weight = Mathf.Max(0.05f, s) * (v > 0.08f ? 1f : 0.1f);
                // Hues are summed as points on a circle, so 0.95 and 0.05 average to 0 rather than
                // 0.5.
                x += Mathf.Cos(h * Mathf.PI * 2f) * weight;
                y += Mathf.Sin(h * Mathf.PI * 2f) * weight;
                sat += s * weight;
                val += v * weight;
                total += weight;
            }

            float hue = Mathf.Atan2(y, x) / (Mathf.PI * 2f);
            // Atan2 returns from -π to π, so a negative hue is moved up into 0 to 1.
            if (hue < 0f) hue++;
            Vector3 result = total > 0f
                ? new Vector3(hue, sat / total, val / total)
                : new Vector3(0f, 0f, 0.5f);
            s_dominant[source] = result;
            return result;
        }

        private static Texture2D Make(Texture source, DyeValue dye, bool coverage)
        {
            Texture2D target = ReadBack(source, MaxSize, mipmaps: true);
            target.name = source.name + "_gearhold_dye";

            Color32[] pixels = target.GetPixels32();
            // For a target dye the texture's dominant colour serves as the chip that the mapping
            // is measured from.
            Vector3 dominant = dye.IsTarget ? Dominant(source) : default;
            TargetMap map = dye.IsTarget ? TargetMap.Make(dye, Color.HSVToRGB(dominant.x, dominant.y, dominant.z)) : default;
            float shift = dye.Hue / 360f;
            float satShift = dye.Saturation / 100f;
            float brightnessShift = dye.Brightness / 100f;

            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 o = pixels[i];
                // With coverage, fully transparent pixels are left untouched; without it every
                // pixel is dyed in full.
                if (coverage && o.a == 0) continue;

                float h, s, v;
                // Converted with alpha forced to 255, so transparency does not change the hue,
                // saturation or value.
                Color.RGBToHSV(new Color32(o.r, o.g, o.b, 255), out h, out s, out v);

                h += shift;
                h -= Mathf.Floor(h);
                s = satShift >= 0 ? s + (1f - s) * satShift : s * (1f + satShift);
                v = brightnessShift >= 0 ? v + (1f - v) * brightnessShift : v * (1f + brightnessShift);

                Color32 shifted;
                if (dye.IsTarget)
                {
                    float L, a, b;
                    Oklab.FromRgb(o.r, o.g, o.b, out L, out a, out b);
                    map.Apply(L, a, b, out byte r, out byte g, out byte bl);
                    shifted = new Color32(r, g, bl, 255);
                }
                else
                {
                    shifted = Color.HSVToRGB(h, s, v);
                }

                // Partly transparent pixels take the dye in proportion to their alpha; the
                // original alpha is always kept.
                Color32 result = coverage ? Color32.Lerp(o, shifted, o.a / 255f) : shifted;
                pixels[i] = new Color32(result.r, result.g, result.b, o.a);
            }

            target.SetPixels32(pixels);
            // Making it no longer readable releases the CPU copy of the pixels once they are on
            // the GPU.
            target.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return target;
        }

        private static ZonedPixels PixelsOf(Texture source, ZoneSet zones)
        {
            // Weights depend on both the texture and the zone set, so both must match.
            foreach ((Texture s, int z, ZonedPixels cached) in s_zoned)
                if (s == source && z == zones.Id) return cached;

            Texture2D readable = ReadBack(source, MaxSize, false);
            var parsed = new ZonedPixels
            {
                Source = readable.GetPixels32(),
                Width = readable.width,
                Height = readable.height,
                Zones = zones.Count,
            };
            UnityEngine.Object.Destroy(readable);

            // Each pixel's weights belong to the pixel and the zone set alone, so they are worked out once
            // here and reused for every dye.
            int count = parsed.Source.Length;
            int zoneCount = zones.Count;
            parsed.Weights = new byte[count * zoneCount];
            parsed.Lab = new float[count * 3];

            // When the source has a metal texture, it is read at the same size cap and sampled at
            // each pixel's x and y.
            Texture metal = DyeRenderer.MetalOf(source);
            Color32[] metalPixels = null;
            int metalW = 0, metalH = 0;
            if (metal != null)
            {
                Texture2D readableMetal = ReadBack(metal, MaxSize, false);
                metalPixels = readableMetal.GetPixels32();
                metalW = readableMetal.width;
                metalH = readableMetal.height;
                UnityEngine.Object.Destroy(readableMetal);
            }

            var distance2 = new float[zoneCount];
            for (int i = 0; i < count; i++)
            {
                Color32 c = parsed.Source[i];
                Oklab.FromRgb(c.r, c.g, c.b, out float L, out float a, out float b);
                // Lab values are stored so target mapping in MakeZoned does not convert again for
                // every dye.
                parsed.Lab[i * 3] = L;
                parsed.Lab[i * 3 + 1] = a;
                parsed.Lab[i * 3 + 2] = b;

                Vector4 feature = Zones.Feature(L, a, b,
                    Zones.MetalAt(metalPixels, metalW, metalH, i % parsed.Width, i / parsed.Width, parsed.Width, parsed.Height),
                    zones.Params);

                // Measured from the nearest center, so the nearest zone always weighs in at one and the
                // exponentials cannot all vanish together.
                float nearest = float.MaxValue;
                for (int z = 0; z < zoneCount; z++)
                {
                    distance2[z] = (feature - zones.Centers[z]).sqrMagnitude;
                    if (distance2[z] < nearest) nearest = distance2[z];
                }
                float total = 0f;
                for (int z = 0; z < zoneCount; z++)
                {
                    // A softmax over squared distances with Softness as its temperature: distances
                    // 0.01 and 0.018 with softness 0.008 give 1 and about 0.368, which become
                    // bytes 186 and 69.
                    distance2[z] = Mathf.Exp(-(distance2[z] - nearest) / zones.Params.Softness);
                    total += distance2[z];
                }
                for (int z = 0; z < zoneCount; z++)
                    parsed.Weights[i * zoneCount + z] = (byte)Mathf.RoundToInt(distance2[z] / total * 255f);
            }

            s_zoned.Add((source, zones.Id, parsed));
            // Only the four most recent pairs are kept; the oldest goes first.
            if (s_zoned.Count > ZonedCacheSize) s_zoned.RemoveAt(0);
            return parsed;
        }

        private static readonly List<(Texture Source, int Zones, ZonedPixels Pixels)> s_zoned =
            new List<(Texture, int, ZonedPixels)>();

        // A pixel weighted across several zones takes the mix of what each zone's dye would make of it;
        // a pixel that no shifted zone claims is left as it is.
        private static Texture2D MakeZoned(Texture source, ZoneSet zones, DyeValue[] dyes, bool coverage)
        {
            ZonedPixels parsed = PixelsOf(source, zones);

            int count = parsed.Source.Length;
            int zoneCount = zones.Count;

            var hues = new float[zoneCount];
            var targets = new TargetMap[zoneCount];
            var shifted = new bool[zoneCount];
            for (int z = 0; z < zoneCount; z++)
            {
                float h;
                // Each zone's chip gives the hue its pixels are moved from, and also serves as the
                // chip for a target dye's mapping.
                Color.RGBToHSV(zones.Chips[z], out h, out _, out _);
                hues[z] = h;
                // Zones beyond the dyes given are treated as undyed.
                shifted[z] = z < dyes.Length && !dyes[z].IsNeutral;
                if (shifted[z] && dyes[z].IsTarget)
                    targets[z] = TargetMap.Make(dyes[z], zones.Chips[z]);
            }

            var output = new Color32[count];
            for (int p = 0; p < count; p++)
            {
                Color32 original = parsed.Source[p];
                if (coverage && original.a == 0) { output[p] = original; continue; }

                int mixedZones = 0;
                int sumZones = 0;
                for (int z = 0; z < zoneCount; z++)
                {
                    int w = parsed.Weights[p * zoneCount + z];
                    sumZones += w;
                    if (shifted[z]) mixedZones += w;
                }
                // A pixel whose weight in dyed zones is under 2 out of 255 is left as it is.
                if (mixedZones < 2 || sumZones == 0) { output[p] = original; continue; }

                Color.RGBToHSV(original, out float h, out float s, out float v);

                float mr = 0f, mg = 0f, mb = 0f;
                for (int z = 0; z < zoneCount; z++)
                {
                    float weight = parsed.Weights[p * zoneCount + z] / (float)sumZones;
                    if (weight <= 0f) continue;

                    float r, g, b;
                    // Undyed zones contribute the original colour, so a pixel split evenly between
                    // a dyed and an undyed zone moves only halfway.
                    if (!shifted[z])
                    {
                        r = original.r / 255f; g = original.g / 255f; b = original.b / 255f;
                    }
                    else if (dyes[z].IsTarget)
                    {
                        targets[z].Apply(parsed.Lab[p * 3], parsed.Lab[p * 3 + 1], parsed.Lab[p * 3 + 2],
                            out byte kr, out byte kg, out byte kb);
                        r = kr / 255f; g = kg / 255f; b = kb / 255f;
                    }
                    else
                    {
                        Color dyed = ShiftHsv(h, s, v, dyes[z], hues[z]);
                        r = dyed.r; g = dyed.g; b = dyed.b;
                    }
                    mr += r * weight;
                    mg += g * weight;
                    mb += b * weight;
                }

                Color32 mixed = new Color(mr, mg, mb);
                // Coverage blends by alpha here exactly as in Make.
                if (coverage) mixed = Color32.Lerp(original, mixed, original.a / 255f);
                output[p] = new Color32(mixed.r, mixed.g, mixed.b, original.a);
            }

            var result = new Texture2D(parsed.Width, parsed.Height, TextureFormat.RGBA32, true);
            result.name = source.name + "_gearhold_zones";
            result.SetPixels32(output);
            result.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return result;
        }

        private sealed class ZonedPixels
        {
            public Color32[] Source;
            public byte[] Weights;
            public float[] Lab;
            public int Width;
            public int Height;
            public int Zones;
        }

        // Moves a colour measured against a chip onto the target colour: lightness follows the pixel's
        // ratio to the chip's, and the pixel's offset from the chip in a and b is rotated by the angle
        // between the chip's hue and the target's.
        internal struct TargetMap
        {
            private float _tL, _ta, _tb;
            private float _cL, _ca, _cb;
            private float _cos, _sin;

            internal static TargetMap Make(DyeValue dye, Color chip)
            {
                var map = default(TargetMap);
                Oklab.FromColor(dye.TargetColor, out map._tL, out map._ta, out map._tb);
                Oklab.FromColor(chip, out map._cL, out map._ca, out map._cb);
                map._cos = 1f;
                float targetChroma = Mathf.Sqrt(map._ta * map._ta + map._tb * map._tb);
                float chipChroma = Mathf.Sqrt(map._ca * map._ca + map._cb * map._cb);
                // When the target or the chip is nearly grey, its hue angle is unreliable, so the
                // offset is left unrotated (cos 1, sin 0).
                if (targetChroma > 0.03f && chipChroma > 0.03f)
                {
                    float angle = Mathf.Atan2(map._tb, map._ta) - Mathf.Atan2(map._cb, map._ca);
                    map._cos = Mathf.Cos(angle);
                    map._sin = Mathf.Sin(angle);
                }
                return map;
            }

            internal void Apply(float L, float a, float b, out byte r, out byte g, out byte bl)
            {
                // The chip's lightness is floored at 0.05 to avoid dividing by near zero. Chip L
                // 0.5, pixel L 0.6 and target L 0.4 give ratio 1.2 and lightness 0.48 when
                // ValFollow is 1.
                float ratio = Mathf.Clamp(L / Mathf.Max(_cL, 0.05f), 0f, DyeTuning.ValMax);
                // A ValFollow below 1 flattens the ratio through a power: at 0.5, a ratio of 1.2
                // becomes about 1.095.
                float lightness = Mathf.Clamp01(_tL * (DyeTuning.ValFollow >= 0.999f ? ratio : Mathf.Pow(ratio, DyeTuning.ValFollow)));
                // Detail scales how much of the pixel's colour difference from the chip survives;
                // at 0 every pixel takes the target's own a and b.
                float da = (a - _ca) * DyeTuning.Detail;
                float db = (b - _cb) * DyeTuning.Detail;
                Oklab.ToRgb(lightness, _ta + da * _cos - db * _sin, _tb + da * _sin + db * _cos, out r, out g, out bl);
            }
        }
    }
}
