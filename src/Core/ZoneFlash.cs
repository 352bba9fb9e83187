using UnityEngine;

namespace BraneNo.Core
{
    // Taps highlight the zone colour band just tapped: it blinks for a moment, like a toggle
    // button confirming a press. It pings the tapped band, not the new dye, which is often the
    // same colour already and teaches nothing. With no zone given, the whole dye flashes instead.
    internal static class ZoneFlash
    {
        private const float Period = 0.22f;
        private const float Duration = 1.7f;
        private static readonly DyeValue Highlight = DyeValue.Target(new Color(1f, 0.85f, 0.2f));

        private static Player s_player;
        private static int s_piece = -1;
        private static ItemDrop.ItemData s_weapon;
        private static int s_zone;
        private static int s_count;
        private static float s_start;
        private static bool s_active;
        private static bool s_on;

        internal static void Start(Player player, Transmog.Piece? piece, ItemDrop.ItemData weapon, int zone, int zoneCount)
        {
            s_player = player;
            // -1 stands for "no piece", so Modify never matches a piece while a weapon is
            // flashing.
            s_piece = piece.HasValue ? (int)piece.Value : -1;
            s_weapon = weapon;
            s_zone = zone;
            // At least one zone, so Flashed always builds at least one entry.
            s_count = Mathf.Max(1, zoneCount);
            // Unscaled time keeps the blink running and ending on time even when the game's time
            // scale is slowed or zero.
            s_start = Time.unscaledTime;
            s_active = true;
            s_on = true;
            DyeRenderer.Apply(player);
        }

        internal static void Stop()
        {
            if (!s_active) return;
            s_active = false;
            s_on = false;
            if (s_player != null) DyeRenderer.Apply(s_player);
        }

        internal static void Tick()
        {
            if (!s_active) return;
            float age = Time.unscaledTime - s_start;
            if (age >= Duration || s_player == null) { Stop(); return; }
            // Lit on even periods of 0.22 s: at age 0.3 s the phase is 1, so it is off.
            bool on = (int)(age / Period) % 2 == 0;
            // The renderer is only re-applied when the phase flips, not every tick.
            if (on != s_on) { s_on = on; DyeRenderer.Apply(s_player); }
        }

        internal static DyeValue[] Modify(Player player, Transmog.Piece piece, DyeValue[] dyes)
        {
            // A piece only flashes when no weapon was given.
            if (!s_active || !s_on || s_weapon != null || player != s_player || s_piece != (int)piece) return dyes;
            return Flashed(dyes);
        }

        internal static DyeValue[] ModifyItem(ItemDrop.ItemData item, DyeValue[] dyes)
        {
            if (!s_active || !s_on || s_weapon == null || item != s_weapon) return dyes;
            return Flashed(dyes);
        }

        // One lit zone, every other one real: the pressed band, or all of it when none is.
        private static DyeValue[] Flashed(DyeValue[] dyes)
        {
            int count = Mathf.Max(s_count, dyes.Length);
            var flashed = new DyeValue[count];
            for (int i = 0; i < count; i++)
            {
                // A single dye covers every zone; zones beyond the given dyes get the default
                // value.
                flashed[i] = dyes.Length == 1 ? dyes[0] : (i < dyes.Length ? dyes[i] : default(DyeValue));
                if (s_zone < 0 || i == s_zone) flashed[i] = Highlight;
            }
            return flashed;
        }
    }
}
