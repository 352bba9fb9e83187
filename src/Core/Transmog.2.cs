/*
 * Keeps the visual looks of worn pieces and weapons in player and item custom data and feeds them
 * to the equipment renderer. The unlock list is a sorted, comma-separated string of prefab names;
 * Tick adds items the player crafted, and LooksFor joins that list with every known recipe to
 * offer looks of one type. Piece looks are stored per active set as "Piece=prefab" pairs joined by
 * ';', while a weapon's look sits on the item itself under ItemSkinKey. Every setter calls
 * Refresh, which re-runs Humanoid's SetupVisEquipment and reapplies dyes, and Apply turns each
 * look into the model hash handed to VisEquipment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BraneNo.Core;

/// <summary>
/// Looks for worn pieces and weapons.
/// <para>• unlock list: equipment the player crafted plus every recipe the player knows;</para>
/// <para>• per-piece look strings, per set in player custom data, and a per-item look for
///   weapons. A piece without a look renders the worn item.</para>
/// </summary>
internal static class Transmog
{
    /// <summary>
    /// Member names are written into the stored look strings through ToString, so renaming one
    /// orphans looks saved under the old name.
    /// </summary>
    internal enum Piece
    {
        Helmet,
        Chest,
        Legs,
        Shoulder,
        Shield
    }

    /// <summary>Look value that hides the piece.</summary>
    internal const string Hidden = "-";

    /// <summary>Per-item weapon look key.</summary>
    internal const string ItemSkinKey = "BraneNo.Skin";

    /// <summary>Key of the unlocked look list.</summary>
    private const string UnlockKey = "BraneNo.Looks";

    private static float s_nextScan;

    /// <summary>Key of one set's piece looks.</summary>
    private static string LookKey(int set) => "BraneNo.Look." + set;

    /// <summary>
    /// Any value other than the four listed maps to Shield, which with this enum covers only
    /// Piece.Shield.
    /// </summary>
    internal static ItemDrop.ItemData.ItemType TypeOf(Piece piece) => piece switch
    {
        Piece.Helmet => ItemDrop.ItemData.ItemType.Helmet,
        Piece.Chest => ItemDrop.ItemData.ItemType.Chest,
        Piece.Legs => ItemDrop.ItemData.ItemType.Legs,
        Piece.Shoulder => ItemDrop.ItemData.ItemType.Shoulder,
        _ => ItemDrop.ItemData.ItemType.Shield,
    };

    /// <summary>
    /// Only the five armor-style slots have set looks; every other slot returns null.
    /// </summary>
    internal static Piece? PieceFor(GearSlot slot) => slot switch
    {
        GearSlot.Helmet => Piece.Helmet,
        GearSlot.Chest => Piece.Chest,
        GearSlot.Legs => Piece.Legs,
        GearSlot.Shoulder => Piece.Shoulder,
        GearSlot.Shield => Piece.Shield,
        _ => null,
    };

    internal static bool IsWeapon(ItemDrop.ItemData item) => item.m_shared.m_itemType is
        ItemDrop.ItemData.ItemType.OneHandedWeapon or
        ItemDrop.ItemData.ItemType.TwoHandedWeapon or
        ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or
        ItemDrop.ItemData.ItemType.Bow;

    /// <summary>What the scan retains: wear, shields and weapons.</summary>
    private static bool Unlockable(ItemDrop.ItemData item) => item.m_shared.m_itemType is
        ItemDrop.ItemData.ItemType.Helmet or
        ItemDrop.ItemData.ItemType.Chest or
        ItemDrop.ItemData.ItemType.Legs or
        ItemDrop.ItemData.ItemType.Shield or
        ItemDrop.ItemData.ItemType.Shoulder ||
        IsWeapon(item);

    /// <summary>
    /// Builds a fresh set on each call, so callers may add to it without changing the stored list;
    /// a missing key or an empty string gives an empty set.
    /// </summary>
    internal static HashSet<string> Unlocked(Player player)
    {
        HashSet<string> set = new(StringComparer.Ordinal);
        if (player.m_customData.TryGetValue(UnlockKey, out string raw))
        {
            foreach (string name in raw.Split(','))
            {
                if (name.Length > 0)
                {
                    set.Add(name);
                }
            }
        }

        return set;
    }

    /// <summary>
    /// Returns true only when the name was newly added; a null item, an item without a drop prefab,
    /// a non-unlockable type or an already unlocked prefab all return false without writing.
    /// </summary>
    internal static bool Unlock(Player player, ItemDrop.ItemData item)
    {
        if (item?.m_dropPrefab == null || !Unlockable(item))
        {
            return false;
        }

        HashSet<string> set = Unlocked(player);
        if (!set.Add(item.m_dropPrefab.name))
        {
            return false;
        }

        // Sorted so the stored string stays stable.
        player.m_customData[UnlockKey] = string.Join(",", set.OrderBy(n => n, StringComparer.Ordinal));
        return true;
    }

    /// <summary>
    /// Runs at most once every two seconds of game time and not before GearholdState reports the
    /// player ready; the timer is static, so it is shared by every player passed in.
    /// </summary>
    internal static void Tick(Player player)
    {
        if (Time.time < s_nextScan || !GearholdState.IsReady(player))
        {
            return;
        }

        s_nextScan = Time.time + 2.0f;
        long id = player.GetPlayerID();
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            // Only items whose crafter ID matches this player count, so picked-up or traded gear
            // does not unlock its look.
            if (item.m_crafterID == id)
            {
                Unlock(player, item);
            }
        }
    }

    /// <summary>Looks on offer: unlocked and known-recipe items of the type (and skill, for
    /// weapons), sorted by name.</summary>
    internal static List<GameObject> LooksFor(Player player, ItemDrop.ItemData.ItemType type, Skills.SkillType? skill)
    {
        List<GameObject> list = new();
        if (ObjectDB.instance == null)
        {
            return list;
        }

        // Starts from the stored unlocks, which are copied, so adding recipe items here does not
        // persist them.
        HashSet<string> names = Unlocked(player);
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            // Disabled recipes and recipes the player does not know are ignored; the key used is
            // the item's shared name, while the set holds the prefab's object name.
            if (recipe != null && recipe.m_enabled && recipe.m_item != null
                && player.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name))
            {
                names.Add(recipe.m_item.gameObject.name);
            }
        }

        // Names whose prefab is missing from ObjectDB or has no ItemDrop are skipped, as are other
        // item types and, when a skill is given, other weapon skills; a null skill accepts any
        // skill.
        foreach (string name in names)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData.m_shared.m_itemType != type
                || (skill != null && drop.m_itemData.m_shared.m_skillType != skill.Value))
            {
                continue;
            }

            list.Add(prefab);
        }

        // Sorted by the localized display name, so the order follows the game language rather than
        // prefab names.
        return list.OrderBy(p => Localization.instance.Localize(p.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)).ToList();
    }

    /// <summary>
    /// Reads only the active set's string; for a stored "Helmet=X;Chest=-" and Piece.Chest it
    /// returns "-", the hidden look, while a pair with an empty value or without exactly one '=' is
    /// ignored.
    /// </summary>
    internal static string GetLook(Player player, Piece piece)
    {
        int set = GearholdState.ActiveSet(player);
        if (!player.m_customData.TryGetValue(LookKey(set), out string raw))
        {
            return null;
        }

        foreach (string pair in raw.Split(';'))
        {
            string[] kv = pair.Split('=');
            if (kv.Length == 2 && kv[0] == piece.ToString() && kv[1].Length > 0)
            {
                return kv[1];
            }
        }

        return null;
    }

    /// <summary>
    /// Rebuilds the whole string from parsed pairs, so malformed or empty entries already stored
    /// are dropped on every write; a null or empty look removes the piece.
    /// </summary>
    internal static void SetLook(Player player, Piece piece, string look)
    {
        int set = GearholdState.ActiveSet(player);
        Dictionary<string, string> map = new();
        if (player.m_customData.TryGetValue(LookKey(set), out string raw))
        {
            foreach (string pair in raw.Split(';'))
            {
                string[] kv = pair.Split('=');
                if (kv.Length == 2 && kv[1].Length > 0)
                {
                    map[kv[0]] = kv[1];
                }
            }
        }

        if (string.IsNullOrEmpty(look))
        {
            map.Remove(piece.ToString());
        }
        else
        {
            map[piece.ToString()] = look;
        }

        // With no pairs left the key is removed entirely, so GetLook and ReadSetLooks then see no
        // entry rather than an empty string.
        if (map.Count == 0)
        {
            player.m_customData.Remove(LookKey(set));
        }
        else
        {
            player.m_customData[LookKey(set)] = string.Join(";", map.Select(kv => kv.Key + "=" + kv.Value));
        }

        Refresh(player);
    }

    /// <summary>Raw looks of any set, not only the worn one.</summary>
    internal static string ReadSetLooks(Player player, int set)
        => player.m_customData.TryGetValue(LookKey(set), out string raw) ? raw : null;

    /// <summary>Writes the raw looks of an explicit set; SetLook always writes the worn one.</summary>
    internal static void WriteSetLooks(Player player, int set, string raw)
    {
        // Same empty-removes rule as SetLook, but the raw string is stored unparsed, so the caller
        // is responsible for its format.
        if (string.IsNullOrEmpty(raw))
        {
            player.m_customData.Remove(LookKey(set));
        }
        else
        {
            player.m_customData[LookKey(set)] = raw;
        }

        Refresh(player);
    }

    /// <summary>Marker for an item: its own look, "glow", "dye", or null when it has none.</summary>
    internal static string ItemMarker(ItemDrop.ItemData item)
    {
        // Precedence is own look, then glow or shine, then dye; only the first match is reported.
        string look = GetItemLook(item);
        if (look == null)
        {
            if (Glow.Get(item).IsSet || Glow.GetShine(item).IsSet)
            {
                look = "glow";
            }
            else if (Dye.ItemDyed(item))
            {
                look = "dye";
            }
            else
            {
                return null;
            }
        }

        return look;
    }

    /// <summary>The per-item weapon look; null when the item has none.</summary>
    internal static string GetItemLook(ItemDrop.ItemData item)
        => item != null && item.m_customData.TryGetValue(ItemSkinKey, out string look) && look.Length > 0 ? look : null;

    /// <summary>
    /// The look is stored on the item, so it follows the weapon between sets and inventories; null
    /// or empty clears it.
    /// </summary>
    internal static void SetItemLook(Player player, ItemDrop.ItemData item, string look)
    {
        if (string.IsNullOrEmpty(look))
        {
            item.m_customData.Remove(ItemSkinKey);
        }
        else
        {
            item.m_customData[ItemSkinKey] = look;
        }

        Refresh(player);
    }

    /// <summary>
    /// Does nothing for a null player or one without a VisEquipment; otherwise it rebuilds the
    /// equipment visuals and then reapplies dye rendering on top.
    /// </summary>
    internal static void Refresh(Player player)
    {
        VisEquipment vis = player != null ? s_vis(player) : null;
        if (vis != null)
        {
            s_setupVis(player, vis, false);
            DyeRenderer.Apply(player);
        }
    }

    internal static int WeaponHash(ItemDrop.ItemData weapon)
        => Hash(weapon, GetItemLook(weapon));

    /// <summary>Model hash: nothing for no item or the hidden look, the look's own model when it
    /// exists, otherwise the worn item's.</summary>
    private static int Hash(ItemDrop.ItemData worn, string look)
    {
        // A zero hash is what the setters below receive for an empty slot and for the hidden look
        // alike.
        if (worn == null)
        {
            return 0;
        }

        if (look == Hidden)
        {
            return 0;
        }

        // A look naming a prefab that no longer exists in ObjectDB falls back to the worn item's
        // own model instead of hiding the piece.
        if (look != null && ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(look) != null)
        {
            return StringExtensionMethods.GetStableHashCode(look);
        }

        return worn.m_dropPrefab.name.GetStableHashCode();
    }

    /// <summary>Look for a hand item: a shield uses the set's shield look, a weapon its own item look.</summary>
    private static string HandLook(ItemDrop.ItemData item, Player player)
    {
        if (item == null)
        {
            return null;
        }

        // Shields share the set-wide shield look, while weapons carry their own per-item look;
        // other hand items get no look.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            return GetLook(player, Piece.Shield);
        }

        if (!IsWeapon(item))
        {
            return null;
        }

        return GetItemLook(item);
    }

    /// <summary>For UpdateEquipmentVisuals: sets the model hashes of hands, back items and worn
    /// pieces from their looks. A variant is only passed on while no look replaces the item.</summary>
    internal static void Apply(Player player, VisEquipment vis, bool isRagdoll, ItemDrop.ItemData hiddenLeft, ItemDrop.ItemData hiddenRight)
    {
        ItemDrop.ItemData left = Access.LeftItem(player);
        ItemDrop.ItemData right = Access.RightItem(player);
        // For a ragdoll only the worn pieces are set; hand and back items are left as they are.
        if (!isRagdoll)
        {
            // The variant is sent only while no look replaces the item; with a look, 0 is sent
            // because the item's variant may not exist on the look's model.
            vis.SetLeftItem(Hash(left, HandLook(left, player)), left != null && HandLook(left, player) == null ? left.m_variant : 0, left?.m_quality ?? 0);
            vis.SetRightItem(Hash(right, HandLook(right, player)), right?.m_quality ?? 0);
            // The back items are the hidden hand items supplied by the caller, looked up with the
            // same rules as held items.
            vis.SetLeftBackItem(Hash(hiddenLeft, HandLook(hiddenLeft, player)), hiddenLeft != null && HandLook(hiddenLeft, player) == null ? hiddenLeft.m_variant : 0, hiddenLeft?.m_quality ?? 0);
            vis.SetRightBackItem(Hash(hiddenRight, HandLook(hiddenRight, player)), hiddenRight?.m_quality ?? 0);
        }

        vis.SetChestItem(Hash(Access.ChestItem(player), GetLook(player, Piece.Chest)));
        vis.SetLegItem(Hash(Access.LegItem(player), GetLook(player, Piece.Legs)));
        vis.SetHelmetItem(Hash(Access.HelmetItem(player), GetLook(player, Piece.Helmet)));
        ItemDrop.ItemData shoulder = Access.ShoulderItem(player);
        string shoulderLook = GetLook(player, Piece.Shoulder);
        // The shoulder piece follows the same variant rule as the left hand; chest, legs and
        // helmet take no variant.
        vis.SetShoulderItem(Hash(shoulder, shoulderLook), shoulder != null && shoulderLook == null ? shoulder.m_variant : 0, shoulder?.m_quality ?? 0);
    }

    /// <summary>
    /// Reflected accessors are built once when the class loads: one reads Humanoid's VisEquipment
    /// field, the other calls its SetupVisEquipment with the ragdoll flag, which Refresh passes as
    /// false.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> s_vis = AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
    private static readonly Action<Humanoid, VisEquipment, bool> s_setupVis = AccessTools.MethodDelegate<Action<Humanoid, VisEquipment, bool>>(
        AccessTools.Method(typeof(Humanoid), "SetupVisEquipment", new[] { typeof(VisEquipment), typeof(bool) }));
}
