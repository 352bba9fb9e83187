/*
 * Keeps, per character, the item prefabs whose look may be borrowed, and which borrowed look each
 * worn piece shows. Unlocks come from a throttled inventory scan and are stored as one sorted
 * comma list in the player's custom data. Body and shield looks live in one custom-data key per
 * gear set as Piece=prefab pairs, while weapon looks are stored on the item itself. Every setter
 * ends in Refresh, which reruns the humanoid's visual equipment setup. Apply then turns each worn
 * item and its look into the prefab hash that VisEquipment draws, and Hidden makes a slot draw
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BraneNo.Core;

// Worn pieces can wear another piece's look.
// Crafting a piece unlocks its look for this character.
internal static class Transmog
{
    /// <summary>
    /// Stored as a look value, this makes Hash return 0, so the slot shows nothing even though an
    /// item is worn.
    /// </summary>
    internal const string Hidden = "-";

    /// <summary>
    /// Key in the item's own custom data; the look stored under it moves with the item between
    /// inventories.
    /// </summary>
    internal const string ItemSkinKey = "BraneNo.Skin";

    /// <summary>
    /// Reads the humanoid's private VisEquipment field; Refresh returns early if this yields null.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> s_vis =
        AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");

    /// <summary>
    /// Bound once to the private SetupVisEquipment(VisEquipment, bool) so Refresh can rerun the
    /// game's visual setup after a look changes.
    /// </summary>
    private static readonly Action<Humanoid, VisEquipment, bool> s_setupVis =
        AccessTools.MethodDelegate<Action<Humanoid, VisEquipment, bool>>(
            AccessTools.Method(typeof(Humanoid), "SetupVisEquipment", new[] { typeof(VisEquipment), typeof(bool) }));

    /// <summary>
    /// The order matters because ZoneFlash stores a Piece as an int, with -1 meaning no piece.
    /// </summary>
    internal enum Piece { Helmet, Chest, Legs, Shoulder, Shield }

    /// <summary>
    /// Every value outside the first four, which here is only Shield, maps to Shield.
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
    /// Returns null for any gear slot that has no look of its own; weapons keep their look on the
    /// item instead.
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

    internal static bool IsWeapon(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        // Only these four item types count as weapons; this also decides which items
        // WeaponEffectsExport lists.
        return type is ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon or
            ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
    }

    private static bool Unlockable(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        // Armour pieces, shields and weapons can be unlocked; tools, food and other items never
        // can.
        return type is ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest or
            ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder || IsWeapon(item);
    }

    private const string UnlockKey = "BraneNo.Looks";

    /// <summary>
    /// Returns a fresh set on every call, so callers may add to it without changing what is saved.
    /// Empty entries from a doubled or trailing comma are skipped.
    /// </summary>
    internal static HashSet<string> Unlocked(Player player)
    {
        HashSet<string> result = new(StringComparer.Ordinal);
        if (player.m_customData.TryGetValue(UnlockKey, out string saved))
        {
            foreach (string name in saved.Split(','))
            {
                if (name.Length > 0)
                {
                    result.Add(name);
                }
            }
        }
        return result;
    }

    internal static bool Unlock(Player player, ItemDrop.ItemData item)
    {
        // A null item or an item with no drop prefab unlocks nothing and returns false.
        return item?.m_dropPrefab != null && Unlock(player, item.m_dropPrefab);
    }

    internal static bool Unlock(Player player, GameObject prefab)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || !Unlockable(drop.m_itemData))
        {
            return false;
        }
        HashSet<string> unlocked = Unlocked(player);
        // A duplicate returns false and leaves the saved string untouched.
        if (!unlocked.Add(prefab.name))
        {
            return false;
        }
        // The whole list is rewritten in ordinal order, so "Bow,Axe" plus "Club" is saved as
        // "Axe,Bow,Club".
        player.m_customData[UnlockKey] = string.Join(",", unlocked.OrderBy(n => n, StringComparer.Ordinal));
        return true;
    }

    // The pieces you can wear: everything you have made, plus the pieces and
    // weapons that only show up once it is dropped, given to you, or fished out.
    // Anything with a recipe is left out of those, so a piece that can be crafted
    // is not unlocked just by carrying it.
    private static HashSet<string> s_recipeItems;

    private static bool HasRecipe(GameObject prefab)
    {
        // The cache is filled lazily from ObjectDB recipes. While it is still empty it is rebuilt
        // on every call, so a call made before ObjectDB exists does not leave it empty for good.
        if (s_recipeItems == null || s_recipeItems.Count == 0)
        {
            s_recipeItems = new HashSet<string>(StringComparer.Ordinal);
            if (ObjectDB.instance != null)
            {
                foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                {
                    if (recipe != null && recipe.m_item != null)
                    {
                        s_recipeItems.Add(recipe.m_item.gameObject.name);
                    }
                }
            }
        }
        return s_recipeItems.Contains(prefab.name);
    }

    private static float s_nextScan;

    internal static void Tick(Player player)
    {
        // Runs at most once every two seconds of game time, and only after GearholdState reports
        // the player ready.
        if (Time.time < s_nextScan || !GearholdState.IsReady(player))
        {
            return;
        }
        s_nextScan = Time.time + 2f;
        long id = player.GetPlayerID();
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            // Items crafted by this player always unlock. Other items unlock only when no recipe
            // makes them, such as drops or fished items.
            if (item.m_crafterID == id || (item.m_dropPrefab != null && !HasRecipe(item.m_dropPrefab)))
            {
                Unlock(player, item);
            }
        }
    }

    /// <summary>
    /// The result is the union of saved unlocks and every enabled recipe the player knows, filtered
    /// by item type and, if a skill is given, by skill. It is sorted by localized display name.
    /// </summary>
    internal static List<GameObject> LooksFor(Player player, ItemDrop.ItemData.ItemType type, Skills.SkillType? skill)
    {
        List<GameObject> result = new();
        if (ObjectDB.instance == null)
        {
            return result;
        }
        HashSet<string> names = Unlocked(player);
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe != null && recipe.m_enabled && recipe.m_item != null && player.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name))
            {
                // Known recipes are added to the working copy only, so they show as choices
                // without being saved as unlocks.
                names.Add(recipe.m_item.gameObject.name);
            }
        }
        foreach (string name in names)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Names that no longer resolve to a prefab with an ItemDrop are skipped instead of
            // failing.
            if (drop == null || drop.m_itemData.m_shared.m_itemType != type)
            {
                continue;
            }
            if (skill.HasValue && drop.m_itemData.m_shared.m_skillType != skill.Value)
            {
                continue;
            }
            result.Add(prefab);
        }
        return result.OrderBy(p => Localization.instance.Localize(p.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)).ToList();
    }

    internal static string GetLook(Player player, Piece piece)
    {
        // Only the active gear set is read, so the same piece can have a different look in each
        // set.
        int set = GearholdState.ActiveSet(player);
        if (!player.m_customData.TryGetValue(LookKey(set), out string raw))
        {
            return null;
        }
        foreach (string part in raw.Split(';'))
        {
            string[] kv = part.Split('=');
            // For "Chest=ArmorA;Helmet=-", Piece.Helmet returns "-", which means Hidden, and
            // Piece.Legs returns null. A malformed pair or an empty value counts as no look.
            if (kv.Length == 2 && kv[0] == piece.ToString() && kv[1].Length > 0)
            {
                return kv[1];
            }
        }
        return null;
    }

    // Each gear set keeps its own looks, so switching set is like putting on other clothes.
    private static string LookKey(int set) => "BraneNo.Look." + set;

    internal static void SetLook(Player player, Piece piece, string look)
    {
        int set = GearholdState.ActiveSet(player);
        // The saved string is parsed into a map, changed, and written back whole; malformed or
        // empty pairs are dropped on the way.
        Dictionary<string, string> map = new Dictionary<string, string>();
        if (player.m_customData.TryGetValue(LookKey(set), out string raw))
        {
            foreach (string part in raw.Split(';'))
            {
                string[] kv = part.Split('=');
                if (kv.Length == 2 && kv[1].Length > 0)
                {
                    map[kv[0]] = kv[1];
                }
            }
        }
        // A null or empty look clears the piece, which is different from Hidden.
        if (string.IsNullOrEmpty(look))
        {
            map.Remove(piece.ToString());
        }
        else
        {
            map[piece.ToString()] = look;
        }
        if (map.Count == 0)
        {
            // When no piece has a look, the key is removed instead of saving an empty string.
            player.m_customData.Remove(LookKey(set));
        }
        else
        {
            player.m_customData[LookKey(set)] = string.Join(";", map.Select(kv => kv.Key + "=" + kv.Value));
        }
        Refresh(player);
    }

    // The transfer code reads and writes a whole set as one string of
    // piece names and item names. These two move that string without turning
    // it into the look-up the clicking uses, where a "-" means the hidden one.
    internal static string ReadSetLooks(Player player, int set)
    {
        // Returns the raw string exactly as stored, or null when the set has no looks.
        return player.m_customData.TryGetValue(LookKey(set), out string raw) ? raw : null;
    }

    internal static void WriteSetLooks(Player player, int set, string raw)
    {
        // An empty string clears the set; anything else is stored unchecked and parsed later by
        // GetLook.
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

    // Each item keeps its own look, carried with the item when it is moved.
    internal static string ItemMarker(ItemDrop.ItemData item)
    {
        // Returns the item's own look first. Without one it returns "glow" when either Glow value
        // is set, then "dye" when Dye reports the item dyed, otherwise null.
        string look = GetItemLook(item);
        if (look == null)
        {
            if (Glow.Get(item).IsSet || Glow.GetShine(item).IsSet)
            {
                return "glow";
            }
            return Dye.ItemDyed(item) ? "dye" : null;
        }
        return look;
    }

    internal static string GetItemLook(ItemDrop.ItemData item)
    {
        // An empty stored value counts as no look.
        return item != null && item.m_customData.TryGetValue(ItemSkinKey, out string look) && look.Length > 0 ? look : null;
    }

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

    internal static void Refresh(Player player)
    {
        // Does nothing for a null player or one whose VisEquipment is not set. Otherwise it reruns
        // the visual setup and then reapplies dyes.
        VisEquipment vis = player != null ? s_vis(player) : null;
        if (vis != null)
        {
            s_setupVis(player, vis, false);
            DyeRenderer.Apply(player);
        }
    }

    // The stable hash VisEquipment wants: the worn item's prefab name, or the
    // look's prefab name. A hash the game cannot resolve draws nothing at all,
    // so a broken save is dropped in favour of the real piece.
    internal static int WeaponHash(ItemDrop.ItemData weapon)
    {
        // Weapons use their per-item look, not the gear-set looks.
        return Hash(weapon, GetItemLook(weapon));
    }

    private static int Hash(ItemDrop.ItemData worn, string look)
    {
        // No worn item gives 0, so a look never appears on an empty slot.
        if (worn == null)
        {
            return 0;
        }
        if (look == Hidden)
        {
            return 0;
        }
        // Example: look "SwordX" with no prefab in ObjectDB falls through to the worn item's own
        // prefab name.
        if (look != null && ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(look) != null)
        {
            return look.GetStableHashCode();
        }
        return worn.m_dropPrefab.name.GetStableHashCode();
    }

    // The worn item's variant while its own piece is drawn, also when its look no longer resolves.
    private static int Variant(ItemDrop.ItemData worn, string look) =>
        worn != null && Hash(worn, look) == worn.m_dropPrefab.name.GetStableHashCode() ? worn.m_variant : 0;

    // A shield takes the shield look and a weapon its own item look;
    // anything else keeps its real piece.
    private static string HandLook(ItemDrop.ItemData item, Player player)
    {
        // A null item has no look, and Hash then returns 0 for it.
        if (item == null)
        {
            return null;
        }
        // Shields share one look per gear set through Piece.Shield, while weapons each carry their
        // own.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            return GetLook(player, Piece.Shield);
        }
        return IsWeapon(item) ? GetItemLook(item) : null;
    }

    internal static void Apply(Player player, VisEquipment vis, bool isRagdoll, ItemDrop.ItemData hiddenLeft, ItemDrop.ItemData hiddenRight)
    {
        ItemDrop.ItemData left = Access.LeftItem(player);
        ItemDrop.ItemData right = Access.RightItem(player);
        // Hand and back items are set only when not drawing a ragdoll; the armour slots below are
        // set in both cases.
        if (!isRagdoll)
        {
            // The variant is passed only when the real piece is drawn, because it belongs to that
            // piece; a borrowed look gets variant 0. The quality always comes from the worn item.
            vis.SetLeftItem(Hash(left, HandLook(left, player)), Variant(left, HandLook(left, player)), left != null ? left.m_quality : 0);
            vis.SetRightItem(Hash(right, HandLook(right, player)), right != null ? right.m_quality : 0);
            vis.SetLeftBackItem(Hash(hiddenLeft, HandLook(hiddenLeft, player)), Variant(hiddenLeft, HandLook(hiddenLeft, player)), hiddenLeft != null ? hiddenLeft.m_quality : 0);
            // The right-hand setters take no variant, only a hash and a quality.
            vis.SetRightBackItem(Hash(hiddenRight, HandLook(hiddenRight, player)), hiddenRight != null ? hiddenRight.m_quality : 0);
        }
        // Body pieces use the active set's looks; a missing piece gives hash 0 whatever its look.
        vis.SetChestItem(Hash(Access.ChestItem(player), GetLook(player, Piece.Chest)));
        vis.SetLegItem(Hash(Access.LegItem(player), GetLook(player, Piece.Legs)));
        vis.SetHelmetItem(Hash(Access.HelmetItem(player), GetLook(player, Piece.Helmet)));
        ItemDrop.ItemData shoulder = Access.ShoulderItem(player);
        string look = GetLook(player, Piece.Shoulder);
        // The shoulder follows the same variant rule as the left hand: variant only when its own
        // piece is drawn.
        vis.SetShoulderItem(Hash(shoulder, look), Variant(shoulder, look), shoulder != null ? shoulder.m_quality : 0);
    }
}
