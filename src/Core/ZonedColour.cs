/*
 * Flashes one dye zone of a worn piece or a weapon in a fixed highlight colour for 1.7 seconds of
 * unscaled time, switching it on and off every 0.22 seconds. Start records the single target and
 * shows it at once. Tick flips the on state and redraws only when it changes, and Stop redraws
 * without it. Modify and ModifyItem return the dye array with the zone replaced, but only for the
 * current target while the flash is on; ZoneSet just groups zone data under a unique id.
 */
using UnityEngine;

namespace BraneNo.Core;

// Flashes one zone of a worn piece or a weapon in a highlight colour for a
// short while, so the player can see which zone is meant.
internal static class ZoneFlash
{
    private const float Period = 0.22f;
    private const float Duration = 1.7f;
    private static readonly DyeValue Highlight = DyeValue.Target(new Color(1f, 0.85f, 0.2f));
    private static Player s_player;
    /// <summary>
    /// -1 means no worn piece was given, which is the case when a weapon is flashed.
    /// </summary>
    private static int s_piece = -1;
    // When set, the flash shows on this weapon instead of a worn piece.
    private static ItemDrop.ItemData s_weapon;
    private static int s_zone;
    private static int s_count;
    private static float s_start;
    private static bool s_active;
    private static bool s_on;

    internal static void Start(Player player, Transmog.Piece? piece, ItemDrop.ItemData weapon, int zone, int zoneCount)
    {
        s_player = player;
        s_piece = piece.HasValue ? (int)piece.Value : -1;
        s_weapon = weapon;
        s_zone = zone;
        // At least one zone is assumed, even when zoneCount is zero or negative.
        s_count = Mathf.Max(1, zoneCount);
        // Unscaled time keeps the flash at its full length when the game's time scale changes.
        s_start = Time.unscaledTime;
        s_active = true;
        // The flash starts in its on phase, which matches period 0 in Tick.
        s_on = true;
        DyeRenderer.Apply(player);
    }

    internal static void Stop()
    {
        // Stopping twice is harmless; the second call returns without redrawing.
        if (!s_active)
        {
            return;
        }
        s_active = false;
        s_on = false;
        if (s_player != null)
        {
            DyeRenderer.Apply(s_player);
        }
    }

    internal static void Tick()
    {
        if (!s_active)
        {
            return;
        }
        float elapsed = Time.unscaledTime - s_start;
        if (elapsed >= Duration || s_player == null)
        {
            Stop();
            return;
        }
        // Even periods are on: 0 to 0.22 s on, 0.22 to 0.44 s off, and so on. At 1.7 s the period
        // index is 7, so the flash ends in an off phase.
        bool on = ((int)(elapsed / Period)) % 2 == 0;
        if (on != s_on)
        {
            s_on = on;
            DyeRenderer.Apply(s_player);
        }
    }

    internal static DyeValue[] Modify(Player player, Transmog.Piece piece, DyeValue[] dyes)
    {
        // Any weapon target rules out worn pieces, even a piece that matches s_piece.
        if (!s_active || !s_on || s_weapon != null || player != s_player || s_piece != (int)piece)
        {
            return dyes;
        }
        return Flashed(dyes);
    }

    internal static DyeValue[] ModifyItem(ItemDrop.ItemData item, DyeValue[] dyes)
    {
        // The weapon is matched by reference, so a different item of the same kind is not flashed.
        if (!s_active || !s_on || s_weapon == null || !ReferenceEquals(item, s_weapon))
        {
            return dyes;
        }
        return Flashed(dyes);
    }

    // The flashed zone takes the highlight and the others keep their dyes;
    // with no zone given, every zone is highlighted.
    private static DyeValue[] Flashed(DyeValue[] dyes)
    {
        // The result covers at least s_count zones even when fewer dyes are given. For example,
        // with s_count 3, one dye and s_zone 1, zones 0 and 2 keep that dye and zone 1 is
        // highlighted.
        int count = Mathf.Max(s_count, dyes.Length);
        DyeValue[] replaced = new DyeValue[count];
        for (int zone = 0; zone < count; zone++)
        {
            // A single dye covers every zone.
            replaced[zone] = dyes.Length == 1 ? dyes[0] : zone < dyes.Length ? dyes[zone] : default;
            if (s_zone < 0 || zone == s_zone)
            {
                replaced[zone] = Highlight;
            }
        }
        return replaced;
    }
}

// One set of zones: their centres, colours, shares and parameters.
// Each set gets an id of its own.
internal sealed class ZoneSet
{
    internal readonly Vector4[] Centers;
    internal readonly Color[] Chips;
    internal readonly float[] Share;
    internal readonly ZoneParams Params;
    /// <summary>
    /// Ids come from a static counter that starts at 1 and goes up by one for each set built.
    /// </summary>
    internal readonly int Id = s_next++;

    internal ZoneSet(Vector4[] centers, Color[] chips, float[] share, ZoneParams parameters)
    {
        // The arrays are stored as passed, not copied, so later changes to them show through this
        // set.
        Centers = centers;
        Chips = chips;
        Share = share;
        Params = parameters;
    }

    /// <summary>
    /// The zone count is the number of centres; Chips and Share are not checked against it.
    /// </summary>
    internal int Count => Centers.Length;

    private static int s_next = 1;
}
