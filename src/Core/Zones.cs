using System;
using System.Collections.Generic;
using UnityEngine;

namespace BraneNo.Core
{
    // The colours a tintable piece can hold, worked out once from its base diffuse textures.
    //
    // A real texture has dozens of shades, not three. Here the dominant colours are found with
    // k-means in a feature space that carries the dyeing shaders' axes (brightness, chroma, metal)
    // and the result is kept in priority order, largest first.
    internal sealed class ZoneSet
    {
        /// <summary>
        /// Each instance gets its own number, counting up from 1 for the life of the process.
        /// </summary>
        internal readonly int Id = s_next++;
        internal readonly Vector4[] Centers;
        internal readonly Color[] Chips;
        internal readonly float[] Share;
        internal readonly ZoneParams Params;

        internal ZoneSet(Vector4[] centers, Color[] chips, float[] share, ZoneParams parameters)
        {
            Centers = centers;
            Chips = chips;
            Share = share;
            Params = parameters;
        }

        internal int Count { get { return Centers.Length; } }
        private static int s_next = 1;
    }

    internal static class Zones
    {
        internal static int MaxZones { get { return s_params.MaxZones; } }
        private static int SampleSize { get { return s_params.Sample; } }
        private static float MinShare { get { return s_params.MinShare; } }
        private static int StartClusters { get { return s_params.StartClusters; } }
        private static float MergeDistance { get { return s_params.MergeDistance; } }

        private static readonly Dictionary<string, ZoneSet> s_sets = new Dictionary<string, ZoneSet>();
        /// <summary>
        /// One shared set of parameters, replaced on every uncached OfSet call; the zone limits
        /// above read whichever set was loaded last.
        /// </summary>
        private static ZoneParams s_params = DyeTuning.Default;

        internal static void Forget() { s_sets.Clear(); }

        // A pixel's place in the space the clusters live in: how bright, how coloured, how
        // metallic. Weighted by the same per-texture parameters the shaders use.
        internal static Vector4 Feature(float lightness, float a, float b, float metal, ZoneParams p)
        {
            return new Vector4(lightness * p.BrightnessWeight, a * p.ChromaWeight, b * p.ChromaWeight, metal * p.MetalWeight);
        }

        internal static float MetalAt(Color32[] metal, int metalWidth, int metalHeight, int x, int y, int w, int h)
        {
            if (metal == null || metalWidth <= 0 || w <= 0 || h <= 0) return 0f;
            // Maps a sample pixel onto the metal texture by proportion: x 10 of 64 on a 32-wide
            // metal map reads column 5.
            int mx = Mathf.Min(metalWidth - 1, x * metalWidth / w);
            int my = Mathf.Min(metalHeight - 1, y * metalHeight / h);
            return metal[my * metalWidth + mx].r / 255f;
        }

        internal static ZoneSet Of(Texture texture)
        {
            return texture == null ? null : OfSet(new List<Texture> { texture });
        }

        internal static ZoneSet OfSet(List<Texture> textures)
        {
            if (textures == null || textures.Count == 0) return null;
            // The key names every texture of the set, so one set never hands back the colours
            // of another.
            string key = string.Join(",", textures.ConvertAll(t => t.GetInstanceID().ToString()));
            ZoneSet cached;
            // A null entry is treated as a miss and detection runs again.
            if (s_sets.TryGetValue(key, out cached) && cached != null) return cached;
            // The first texture's name picks the parameters for the whole set.
            s_params = DyeTuning.ParamsFor(textures[0].name);
            ZoneSet set = Detect(textures);
            s_sets[key] = set;
            Plugin.Log.LogInfo(string.Format("Colour zones of {0}: {1} ({2})", string.Join(" + ", textures.ConvertAll(t => t.name)), set.Count, string.Join(", ", Array.ConvertAll(set.Share, s => (s * 100f).ToString("0") + "%"))));
            return set;
        }

        private static ZoneSet Detect(List<Texture> textures)
        {
            var features = new List<Vector4>();
            var colours = new List<Color>();
            foreach (Texture texture in textures)
            {
                Texture2D small = TextureDye.ReadBack(texture, SampleSize, false);
                Color32[] pixels = small.GetPixels32();
                int w = small.width;
                int h = small.height;
                UnityEngine.Object.Destroy(small);
                Texture metalTexture = DyeRenderer.MetalOf(texture);
                Color32[] metal = null;
                int metalWidth = 0;
                int metalHeight = 0;
                if (metalTexture != null)
                {
                    Texture2D smallMetal = TextureDye.ReadBack(metalTexture, SampleSize, false);
                    metal = smallMetal.GetPixels32();
                    metalWidth = smallMetal.width;
                    metalHeight = smallMetal.height;
                    UnityEngine.Object.Destroy(smallMetal);
                }

                int filled = 0;
                foreach (Color32 p in pixels) if (p.a >= 128) filled++;
                // Alpha only counts as a mask when at least a twentieth of the pixels are opaque,
                // 204 of 4096 for example; otherwise every pixel is used.
                bool masked = filled >= pixels.Length / 20;
                int start = features.Count;
                // The second pass only runs when this texture gave fewer than 50 features.
                for (int attempt = 0; attempt < 2 && features.Count - start < 50; attempt++)
                {
                    // Only this texture's features from the failed pass are dropped; earlier
                    // textures keep theirs.
                    features.RemoveRange(start, features.Count - start);
                    colours.RemoveRange(start, colours.Count - start);
                    // Only the pixels that draw, and not ones near black either: a black
                    // shadow is one less hue to tell zones apart by, and a seam that goes
                    // straight to black makes the strongest boundary in the picture. The
                    // second pass drops the threshold for a target that is nothing but
                    // shadow, where there is no other colour to fall back on.
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        Color32 p = pixels[i];
                        if (masked && p.a < 128) continue;
                        // A pixel whose brightest channel is below 10 of 255 counts as near black.
                        if (attempt == 0 && Math.Max(p.r, Math.Max(p.g, p.b)) < 10) continue;
                        float l, a, b;
                        Oklab.FromRgb(p.r, p.g, p.b, out l, out a, out b);
                        float x = MetalAt(metal, metalWidth, metalHeight, i % w, i / w, w, h);
                        features.Add(Feature(l, a, b, x, s_params));
                        colours.Add(new Color(p.r / 255f, p.g / 255f, p.b / 255f));
                    }
                }
            }
            if (features.Count == 0)
            {
                // With nothing to sample, the result is one mid-grey zone covering everything.
                return new ZoneSet(new[] { Feature(0.6f, 0f, 0f, 0f, s_params) }, new[] { new Color(0.5f, 0.5f, 0.5f) }, new[] { 1f }, s_params);
            }

            Vector4[] centers = KMeans(features, StartClusters);
            int[] assign = new int[features.Count];
            float[] counts = new float[centers.Length];
            Assign(features, centers, assign, counts);

            // Merge until every zone holds at least MinShare of the texture, no two zones are
            // closer than MergeDistance and no more than MaxZones are left.
            while (centers.Length > 1)
            {
                int smallest = 0;
                for (int i = 1; i < centers.Length; i++) if (counts[i] < counts[smallest]) smallest = i;
                int from = -1, into = -1;
                // Too-small zones are dealt with before near-duplicates.
                if (counts[smallest] / features.Count < MinShare)
                {
                    // A zone too small to matter is folded into its closest neighbour.
                    from = smallest;
                    into = NearestOther(centers, smallest);
                }
                else
                {
                    float best = float.MaxValue;
                    for (int i = 0; i < centers.Length; i++)
                        for (int j = i + 1; j < centers.Length; j++)
                        {
                            float d = Vector4.Distance(centers[i], centers[j]);
                            // The smaller of the closest pair is merged into the larger one.
                            if (d < best) { best = d; from = counts[i] < counts[j] ? i : j; into = from == i ? j : i; }
                        }
                    // Merging stops only when the closest pair is far enough apart and the count
                    // is within MaxZones; an excess of zones forces merges at any distance.
                    if (best >= MergeDistance && centers.Length <= MaxZones) break;
                }

                float total = counts[from] + counts[into];
                // Count-weighted mean: counts 30 and 10 put the merged centre three quarters of
                // the way toward the larger zone.
                centers[into] = total > 0f ? (centers[into] * counts[into] + centers[from] * counts[from]) / total : centers[into];
                var kept = new List<Vector4>(centers);
                // Removing a centre shifts the later indices down, so counts are rebuilt from
                // scratch by reassigning every feature.
                kept.RemoveAt(from);
                centers = kept.ToArray();
                counts = new float[centers.Length];
                Assign(features, centers, assign, counts);
            }

            // Order the survivors for the menu: most of the texture first.
            var sums = new Vector3[centers.Length];
            for (int i = 0; i < features.Count; i++)
            {
                Color c = colours[i];
                // Chips average the real RGB of each zone's pixels, not the weighted feature
                // centre.
                sums[assign[i]] += new Vector3(c.r, c.g, c.b);
            }
            int count = centers.Length;
            var order = new int[count];
            for (int i = 0; i < count; i++) order[i] = i;
            Array.Sort(order, (a, b) => counts[b].CompareTo(counts[a]));

            var ordered = new Vector4[count];
            var chips = new Color[count];
            var share = new float[count];
            for (int i = 0; i < count; i++)
            {
                int k = order[i];
                ordered[i] = centers[k];
                // An empty zone shows a mid-grey chip.
                Vector3 chip = counts[k] > 0f ? sums[k] / counts[k] : new Vector3(0.5f, 0.5f, 0.5f);
                chips[i] = new Color(chip.x, chip.y, chip.z, 1f);
                share[i] = counts[k] / features.Count;
            }
            return new ZoneSet(ordered, chips, share, s_params);
        }

        private static int NearestOther(Vector4[] centers, int index)
        {
            // This needs at least two centres, which the merge loop guarantees.
            int best = index == 0 ? 1 : 0;
            for (int i = 0; i < centers.Length; i++)
                if (i != index && (centers[i] - centers[index]).sqrMagnitude < (centers[best] - centers[index]).sqrMagnitude) best = i;
            return best;
        }

        private static void Assign(List<Vector4> features, Vector4[] centers, int[] assign, float[] counts)
        {
            for (int i = 0; i < counts.Length; i++) counts[i] = 0f;
            for (int i = 0; i < features.Count; i++)
            {
                int best = 0;
                float bestDist = float.MaxValue;
                for (int k = 0; k < centers.Length; k++)
                {
                    float d = (features[i] - centers[k]).sqrMagnitude;
                    if (d < bestDist) { bestDist = d; best = k; }
                }
                assign[i] = best;
                counts[best]++;
            }
        }

        // k-means, seeded k-means++ style over a fixed RNG so the same texture always comes
        // out with the same zones.
        private static Vector4[] KMeans(List<Vector4> features, int k)
        {
            // The fixed seed makes seeding repeat exactly for the same features.
            var random = new System.Random(20260101);
            var centers = new List<Vector4> { features[random.Next(features.Count)] };
            var nearest = new float[features.Count];
            while (centers.Count < k)
            {
                float total = 0f;
                for (int i = 0; i < features.Count; i++)
                {
                    float best = float.MaxValue;
                    foreach (Vector4 c in centers) best = Mathf.Min(best, (features[i] - c).sqrMagnitude);
                    nearest[i] = best;
                    total += best;
                }
                // A zero total means every feature already sits on a centre, so fewer than k
                // centres are returned.
                if (total <= 0f) break;
                float target = (float)random.NextDouble() * total;
                // Defaults to the last feature in case rounding leaves target slightly above zero.
                int pick = features.Count - 1;
                for (int i = 0; i < features.Count; i++) { target -= nearest[i]; if (target <= 0f) { pick = i; break; } }
                centers.Add(features[pick]);
            }

            var result = centers.ToArray();
            var assign = new int[features.Count];
            var counts = new float[result.Length];
            // A fixed 15 rounds, with no convergence check.
            for (int iteration = 0; iteration < 15; iteration++)
            {
                Assign(features, result, assign, counts);
                Vector4[] sums = new Vector4[result.Length];
                for (int i = 0; i < features.Count; i++) sums[assign[i]] += features[i];
                // An emptied cluster keeps its previous centre.
                for (int center = 0; center < result.Length; center++) if (counts[center] > 0f) result[center] = sums[center] / counts[center];
            }
            return result;
        }
    }
}
