/*
 * Keeps cosmetic looks apart from the real equipment: per-set looks are stored in the player's
 * m_customData as "Piece=prefab;..." strings, per-item skins in the item's own m_customData, and
 * unlocked look names as a sorted comma list. Tick unlocks items the player crafted, and LooksFor
 * merges those unlocks with the known, enabled recipes to list the choices for one item type.
 * Apply turns the worn and held items plus their looks into visual hashes on VisEquipment; a look
 * whose prefab is no longer found falls back to the real item. Each setter ends with Refresh,
 * which re-runs the game's SetupVisEquipment through a reflected delegate and then reapplies dyes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BraneNo.Core
{
    /// <summary>
    /// Appearance only: the visual item hash is swapped, the real item in
    /// the player's data never changes. A look must be an item the player
    /// has unlocked or can craft (recipe known) and of the same item kind.
    /// </summary>
    internal static class Transmog
    {
        /// <summary>
        /// The names are used as keys inside the stored look strings via ToString, so renaming a
        /// member orphans saved looks.
        /// </summary>
        internal enum Piece
        {
            Helmet,
            Chest,
            Legs,
            Shoulder,
            Shield
        }

        internal const string Hidden = "-"; // look stored as "no look at all"
        // Per-item skin, kept on the item's own m_customData so it follows the item.
        internal const string ItemSkinKey = "BraneNo.Skin";
        private const string UnlockKey = "BraneNo.Looks";
        /// <summary>
        /// Accessors to a non-public field and method, resolved once through Harmony's AccessTools.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> s_vis =
            AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
        private static readonly Action<Humanoid, VisEquipment, bool> s_setupVis =
            AccessTools.MethodDelegate<Action<Humanoid, VisEquipment, bool>>(
                AccessTools.Method(typeof(Humanoid), "SetupVisEquipment",
                    new[] { typeof(VisEquipment), typeof(bool) }));
        /// <summary>
        /// A static scan timestamp shared by every player passed to Tick.
        /// </summary>
        private static float s_nextScan;

        /// <summary>
        /// Set 2 gives "BraneNo.Look.2", so each set keeps its own string.
        /// </summary>
        private static string LookKey(int set)
        {
            return "BraneNo.Look." + set;
        }


        /// <summary>
        /// Any piece that is not listed, which means Shield, falls through to Shield.
        /// </summary>
        internal static ItemDrop.ItemData.ItemType TypeOf(Piece piece)
        {
            switch (piece)
            {
                case Piece.Helmet:
                    return ItemDrop.ItemData.ItemType.Helmet;
                case Piece.Chest:
                    return ItemDrop.ItemData.ItemType.Chest;
                case Piece.Legs:
                    return ItemDrop.ItemData.ItemType.Legs;
                case Piece.Shoulder:
                    return ItemDrop.ItemData.ItemType.Shoulder;
                default:
                    return ItemDrop.ItemData.ItemType.Shield;
            }
        }

        internal static Piece? PieceFor(GearSlot slot)
        {
            switch (slot)
            {
                case GearSlot.Helmet:
                    return Piece.Helmet;
                case GearSlot.Chest:
                    return Piece.Chest;
                case GearSlot.Legs:
                    return Piece.Legs;
                case GearSlot.Shoulder:
                    return Piece.Shoulder;
                case GearSlot.Shield:
                    return Piece.Shield;
                default:
                    return null;
            }
        }

        internal static bool IsWeapon(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Armour pieces, shields and weapons can be unlocked as looks; everything else cannot.
        /// </summary>
        private static bool Unlockable(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return true;
                default:
                    return IsWeapon(item);
            }
        }

        /// <summary>Prefab names the player has unlocked as looks.</summary>
        internal static HashSet<string> Unlocked(Player player)
        {
            // An ordinal set; empty entries from stray commas are skipped.
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);

            if (player.m_customData.TryGetValue(UnlockKey, out string raw))
            {
                foreach (string name in raw.Split(','))
                {
                    if (name.Length > 0)
                    {
                        names.Add(name);
                    }
                }
            }
            return names;
        }

        /// <summary>
        /// Returns false when there is no drop prefab, when the type cannot be unlocked or when the
        /// name is already present. Otherwise it rewrites the whole list in ordinal order, so
        /// unlocking "B" into a stored "C,A" saves "A,B,C".
        /// </summary>
        internal static bool Unlock(Player player, ItemDrop.ItemData item)
        {
            if (item?.m_dropPrefab == null || !Unlockable(item))
            {
                return false;
            }

            HashSet<string> names = Unlocked(player);

            if (!names.Add(item.m_dropPrefab.name))
            {
                return false;
            }

            player.m_customData[UnlockKey] = string.Join(",",
                names.OrderBy(n => n, StringComparer.Ordinal));

            return true;
        }

        // Items in the inventory that this player crafted count as unlocked -
        // checked periodically and remembered.
        internal static void Tick(Player player)
        {
            // Runs at most every 2 seconds of scaled game time and only once the Gearhold state is
            // ready.
            if (Time.time < s_nextScan || !GearholdState.IsReady(player))
            {
                return;
            }

            s_nextScan = Time.time + 2f;
            long id = player.GetPlayerID();

            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item.m_crafterID == id)
                {
                    Unlock(player, item);
                }
            }
        }

        /// <summary>
        /// Candidates are the unlocked names plus the prefab name of every enabled recipe the
        /// player knows. Each one is then kept only if it resolves to an ItemDrop of the requested
        /// type and, when a skill is given, that skill. Names with no prefab are skipped, and with
        /// no ObjectDB the list is empty.
        /// </summary>
        internal static List<GameObject> LooksFor(Player player,
            ItemDrop.ItemData.ItemType type, Skills.SkillType? skill)
        {
            List<GameObject> list = new List<GameObject>();

            if (ObjectDB.instance == null)
            {
                return list;
            }

            HashSet<string> names = Unlocked(player);

            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe != null && recipe.m_enabled && recipe.m_item != null
                    && player.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name))
                {
                    names.Add(recipe.m_item.gameObject.name);
                }
            }

            foreach (string name in names)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;

                if (drop == null || drop.m_itemData.m_shared.m_itemType != type)
                {
                    continue;
                }

                if (skill.HasValue && drop.m_itemData.m_shared.m_skillType != skill.Value)
                {
                    continue;
                }

                list.Add(prefab);
            }

            // Sorted by localized display name, so the order follows the game's language.
            return list.OrderBy(p => Localization.instance.Localize(
                p.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)).ToList();
        }

        // Looks are kept per set.
        internal static string GetLook(Player player, Piece piece)
        {
            // Reads the active set's string; the first pair whose key matches the piece and whose
            // value is not empty wins. For example, "Helmet=A;Legs=-" gives "-" (Hidden) for Legs
            // and null for Chest.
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

        internal static void SetLook(Player player, Piece piece, string look)
        {
            int set = GearholdState.ActiveSet(player);
            // Malformed or empty pairs are dropped on rewrite, a null or empty look removes the
            // piece, and the key itself is deleted once no pairs remain.
            Dictionary<string, string> map = new Dictionary<string, string>();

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

            if (map.Count == 0)
            {
                player.m_customData.Remove(LookKey(set));
            }
            else
            {
                player.m_customData[LookKey(set)] = string.Join(";", map.Select(
                    kv => kv.Key + "=" + kv.Value));
            }

            Refresh(player);
        }

        // Raw transfer of a whole set's looks.
        internal static string ReadSetLooks(Player player, int set)
        {
            // Returns the stored string unparsed, or null; together with WriteSetLooks this lets a
            // whole set's looks be copied verbatim.
            if (!player.m_customData.TryGetValue(LookKey(set), out string raw))
            {
                return null;
            }

            return raw;
        }

        internal static void WriteSetLooks(Player player, int set, string raw)
        {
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

        /// <summary>Marker for an item: its own skin, else "glow" when it has a glow.</summary>
        internal static string ItemMarker(ItemDrop.ItemData item)
        {
            return GetItemLook(item) ?? (Glow.Get(item).IsSet ? "glow" : null);
        }

        // This piece's own skin, kept on the item itself.
        internal static string GetItemLook(ItemDrop.ItemData item)
        {
            // An empty stored value counts as having no skin.
            if (item == null || !item.m_customData.TryGetValue(ItemSkinKey, out string raw) || raw.Length == 0)
            {
                return null;
            }

            return raw;
        }

        /// <summary>
        /// player is used only for the redraw.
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

        // Force the visuals to redraw - this is a client-side concern,
        // never touches data.
        internal static void Refresh(Player player)
        {
            // Does nothing for a null player or when there is no VisEquipment; otherwise it runs
            // SetupVisEquipment with false and then DyeRenderer.
            VisEquipment vis = player != null ? s_vis(player) : null;

            if (vis != null)
            {
                s_setupVis(player, vis, false);
                DyeRenderer.Apply(player);
            }
        }

        // Visual hash only - what the player actually carries is the
        // real item. A look that is no longer valid reverts silently.
        private static int Hash(ItemDrop.ItemData worn, string look)
        {
            // Returns 0 when nothing is worn or when the look is Hidden. A look is used only if
            // ObjectDB still has that prefab; otherwise the worn item's own prefab hash is used,
            // so an unknown look "X" shows the real item.
            if (worn == null)
            {
                return 0; // nothing worn
            }

            if (look == Hidden)
            {
                return 0;
            }

            if (look != null && ObjectDB.instance != null
                && ObjectDB.instance.GetItemPrefab(look) != null)
            {
                return look.GetStableHashCode();
            }

            return worn.m_dropPrefab.name.GetStableHashCode();
        }

        // The look for an item in the hand: shields use the set's shield
        // look, weapons their own skin, anything else shows what is there.
        private static string HandLook(ItemDrop.ItemData item, Player player)
        {
            if (item == null)
            {
                return null;
            }
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                return GetLook(player, Piece.Shield);
            }
            // Non-shield, non-weapon items return null, so Hash shows the real item.
            if (!IsWeapon(item))
            {
                return null;
            }
            return GetItemLook(item);
        }

        internal static void Apply(Player player, VisEquipment vis,
            bool isRagdoll, ItemDrop.ItemData hiddenLeft, ItemDrop.ItemData hiddenRight)
        {
            // Looks are worked out both for the items in hand and for the hidden items passed in
            // for the back.
            ItemDrop.ItemData leftItem = Access.LeftItem(player);
            ItemDrop.ItemData rightItem = Access.RightItem(player);
            string leftHand = HandLook(leftItem, player);
            string rightHand = HandLook(rightItem, player);
            string leftHidden = HandLook(hiddenLeft, player);
            string rightHidden = HandLook(hiddenRight, player);

            // Hand visuals are left alone on ragdolls.
            if (!isRagdoll)
            {
                // The item's variant is passed only when its real model is shown; with a look the
                // variant is 0, while quality is always taken from the real item.
                vis.SetLeftItem(Hash(leftItem, leftHand),
                    leftItem != null && leftHand == null ? leftItem.m_variant : 0,
                    leftItem != null ? leftItem.m_quality : 0);
                vis.SetRightItem(Hash(rightItem, rightHand),
                    rightItem != null ? rightItem.m_quality : 0);
                vis.SetLeftBackItem(Hash(hiddenLeft, leftHidden),
                    hiddenLeft != null && leftHidden == null ? hiddenLeft.m_variant : 0,
                    hiddenLeft != null ? hiddenLeft.m_quality : 0);
                vis.SetRightBackItem(Hash(hiddenRight, rightHidden),
                    hiddenRight != null ? hiddenRight.m_quality : 0);
            }

            // Chest, legs and helmet use the active set's looks and take no variant or quality
            // arguments.
            vis.SetChestItem(Hash(Access.ChestItem(player), GetLook(player, Piece.Chest)));
            vis.SetLegItem(Hash(Access.LegItem(player), GetLook(player, Piece.Legs)));
            vis.SetHelmetItem(Hash(Access.HelmetItem(player), GetLook(player, Piece.Helmet)));

            ItemDrop.ItemData shoulder = Access.ShoulderItem(player);
            string shoulderLook = GetLook(player, Piece.Shoulder);

            // The shoulder keeps its variant under the same rule as the left hand.
            vis.SetShoulderItem(Hash(shoulder, shoulderLook),
                shoulder != null && shoulderLook == null ? shoulder.m_variant : 0,
                shoulder != null ? shoulder.m_quality : 0);
        }
    }
}
