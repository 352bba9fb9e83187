// Stand-in for the Path of Valheiman mod: item implicits and affixes worked out from the item, and an equipment
// system of its own that keeps the rows past the first four for its gear until it is turned off (by its setting, or
// by another mod through its API).
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using ItemType = ItemDrop.ItemData.ItemType;

namespace PathOfValheiman
{
    [BepInPlugin("treextr.pathofvalheiman", "Path of Valheiman", "0.9.0")]
    public class PathOfValheimanPlugin : BaseUnityPlugin
    {
        private Harmony m_harmony;
        internal static BepInEx.Logging.ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            Valheiman.Api.Equipment.Setting = Config.Bind("5. Controls", "Equipment system", true, "Gear goes into the rows past the first four.");
            m_harmony = new Harmony("treextr.pathofvalheiman");
            m_harmony.PatchAll(typeof(PathOfValheimanPlugin).Assembly);
        }

        private void OnDestroy() => m_harmony.UnpatchSelf();
    }
}

namespace Valheiman.Api
{
    public sealed class ImplicitInfo
    {
        public ImplicitInfo(string text) { Text = text; }
        public string Text { get; }
    }

    public sealed class AffixInfo
    {
        public AffixInfo(string text, bool local) { Text = text; Local = local; }
        public string Text { get; }
        /// <summary>Applies to the item itself rather than to the wearer.</summary>
        public bool Local { get; }
    }

    public static class Items
    {
        /// <summary>What trinkets and utility items always carry, growing with quality.</summary>
        public static IEnumerable<ImplicitInfo> Implicits(ItemDrop.ItemData item)
        {
            if (item.m_shared.m_itemType == ItemType.Trinket) yield return new ImplicitInfo("+" + 5 * item.m_quality + "% Stamina regeneration");
            if (item.m_shared.m_itemType == ItemType.Utility) yield return new ImplicitInfo("+" + 10 * item.m_quality + " Carry weight");
        }

        /// <summary>The affixes rolled on weapons (fire damage, local) and worn gear (fire resistance).</summary>
        public static IEnumerable<AffixInfo> Affixes(ItemDrop.ItemData item)
        {
            ItemType type = item.m_shared.m_itemType;
            if (type is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeaponLeft)
                yield return new AffixInfo("+" + 2 * item.m_quality + " Fire damage", true);
            if (type is ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Shoulder or ItemType.Shield or ItemType.Trinket)
                yield return new AffixInfo("+" + item.m_quality + "% Fire resistance", false);
        }
    }

    public static class Equipment
    {
        internal static BepInEx.Configuration.ConfigEntry<bool> Setting;
        public static bool Enabled => Setting.Value;

        /// <summary>Another mod takes over the equipment rows.</summary>
        public static void TurnOff(string by)
        {
            Setting.Value = false;
            PathOfValheiman.PathOfValheimanPlugin.Log.LogInfo("Equipment system turned off by " + by);
        }
    }
}

namespace PassiveTree.Gear
{
    public static class EquipRows
    {
        /// <summary>Whether the rows past the first four of this inventory are Path of Valheiman's gear rows.</summary>
        public static bool HoldsOurRows(Inventory inventory) => Valheiman.Api.Equipment.Enabled && inventory.GetHeight() > 4;

        /// <summary>The gear rows are no room for loot: once the loot (all but the gear worn) fills as many cells as the
        /// first four rows hold, nothing more is picked up.</summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
        public static class GameRows
        {
            public static bool Prefix(Humanoid __instance, ref bool __result)
            {
                Inventory inventory = __instance.GetInventory();
                if (!HoldsOurRows(inventory) || inventory.GetAllItems().Count(i => !i.m_equipped) < 4 * inventory.GetWidth()) return true;
                __result = false;
                return false;
            }
        }
    }
}
