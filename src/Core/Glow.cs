using System;
using UnityEngine;

namespace BraneNo.Core
{
    /// <summary>
    /// A hue override on an item's magical light, stored in the item's custom
    /// data. Only the hue is stored: saturation and brightness are kept from
    /// the colour being recoloured.
    /// </summary>
    internal struct GlowValue
    {
        public bool IsSet, White;
        public int Hue;

        internal static GlowValue Parse(string raw)
        {
            if (String.IsNullOrEmpty(raw)) return new GlowValue();
            if (raw == "white") return new GlowValue { IsSet = true, White = true };
            int hue;
            // Unparsable text reads as no override, not as an error.
            if (!int.TryParse(raw, out hue)) return new GlowValue();
            // Any integer wraps into 0..359: 400 becomes 40 and -30 becomes 330.
            return new GlowValue { IsSet = true, Hue = ((hue % 360) + 360) % 360 };
        }

        public override string ToString() { return IsSet ? (White ? "white" : Hue.ToString()) : ""; }

        internal Color Apply(Color c)
        {
            if (!IsSet) return c;
            float h, s, v;
            Color.RGBToHSV(c, out h, out s, out v);
            // Black, grey and unlit stay as they are.
            if (s < 0.12f || v <= 0f) return c;
            // White drops the saturation to 0 and keeps the brightness, so a bright red glow
            // becomes an equally bright white.
            var recolored = Color.HSVToRGB(White ? 0f : Hue / 360f, White ? 0f : s, v, true);
            // Alpha is carried over, since HSVToRGB gives an opaque colour.
            recolored.a = c.a;
            return recolored;
        }
    }

    internal static class Glow
    {
        internal const string ItemKey = "BraneNo.Glow";

        internal static GlowValue Get(ItemDrop.ItemData item)
        {
            string raw;
            return item != null && item.m_customData.TryGetValue(ItemKey, out raw)
                ? GlowValue.Parse(raw) : new GlowValue();
        }

        internal static void Set(Player player, ItemDrop.ItemData item, GlowValue glow)
        {
            if (!glow.IsSet) item.m_customData.Remove(ItemKey);
            else item.m_customData[ItemKey] = glow.ToString();
            // Renderers are refreshed at once so the change shows without re-equipping.
            GlowRenderer.Apply(player);
        }

        /// Whether an item has a magical glow to recolour: a particle system
        /// or a light anywhere on its prefab.
        internal static bool CanGlow(ItemDrop.ItemData item)
        {
            var prefab = item != null ? item.m_dropPrefab : null;
            return prefab != null && (prefab.GetComponentInChildren<ParticleSystem>(true) != null
                || prefab.GetComponentInChildren<Light>(true) != null);
        }
    }
}
