/*
 * Sets the plugin up under BepInEx, binds every setting into static config entries that the rest
 * of the code reads, and applies all Harmony patches of this assembly. Awake must run first: the
 * static entries stay null until it binds them, and the equipment takeover call is placed before
 * PatchAll. Each frame, Update waits until a local player exists and GearholdState reports it
 * ready. It then runs the per-frame ticks of the other subsystems and, unless input is blocked,
 * checks the hotkeys in a fixed priority where the first match ends the frame. LateUpdate
 * refreshes the panel and HUD, and the static helpers turn shortcuts into labels and let other
 * code test the bound keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using BraneNo.Core;
using BraneNo.Patches;
using BraneNo.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BraneNo
{
    /// <summary>
    /// The incompatibility attributes stop BepInEx from loading this plugin next to the listed
    /// plugins; the soft dependencies only make it load after them when they are installed and are
    /// not required.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInIncompatibility("shudnal.ExtraSlots")]
    [BepInIncompatibility("Azumatt.AzuExtendedPlayerInventory")]
    [BepInDependency("com.ellenor.storeandcraft", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("treextr.pathofvalheiman", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony id, so UnpatchSelf in OnDestroy removes only the patches made
        /// under this id.
        /// </summary>
        public const string ModGuid = "com.ellenor.gearhold";
        public const string ModName = "Ellenor's Gearhold";
        public const string ModVersion = "1.4.0";

        /// <summary>
        /// Instance and Log are set at the start of Awake and are null before it runs.
        /// </summary>
        internal static Plugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }
        /// <summary>
        /// Kept so OnDestroy can undo the patches made through this instance.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// Static so patches and UI code can read them without a plugin reference; they are null
        /// until Awake binds them.
        /// </summary>
        internal static ConfigEntry<int> ExtraRows, TrinketSlots, UtilitySlots, FoodSlots, MeadSlots, QuickslotCount;

        // Custom slots: free item slots for other mods' items, configured as
        // comma-separated prefab names, one setting per slot.
        internal static readonly ConfigEntry<string>[] CustomSlotPrefabs = new ConfigEntry<string>[Topology.CustomSlotCount];

        // Hotkeys: rebindable.
        internal static readonly ConfigEntry<KeyboardShortcut>[] KeyQuickslots = new ConfigEntry<KeyboardShortcut>[Topology.QuickslotCount];
        /// <summary>
        /// Set keys and the Weapon 2 swap key default to KeyboardShortcut.Empty, which Pressed
        /// never treats as pressed.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> KeySet1, Weapon2SwapKey, KeySet2, KeySet3, KeyNextSet;
        /// <summary>
        /// Each array is sized by a Topology count, and KeyFor indexes it by the slot's offset from
        /// the first enum member of its kind, so the enum range and the array length have to match.
        /// </summary>
        internal static readonly ConfigEntry<KeyboardShortcut>[] KeyAmmo = new ConfigEntry<KeyboardShortcut>[Topology.AmmoSlotCount];
        internal static readonly ConfigEntry<KeyboardShortcut>[] KeyFood = new ConfigEntry<KeyboardShortcut>[Topology.FoodSlotCount];
        internal static readonly ConfigEntry<KeyboardShortcut>[] KeyMead = new ConfigEntry<KeyboardShortcut>[Topology.MeadSlotCount];
        internal static readonly ConfigEntry<KeyboardShortcut>[] KeyCustom = new ConfigEntry<KeyboardShortcut>[Topology.CustomSlotCount];

        // Own food/mead overlay bars.
        internal static ConfigEntry<float> FoodBarX, FoodBarY, MeadBarX, MeadBarY;
        /// <summary>
        /// Layout flags: true turns a bar into a column.
        /// </summary>
        internal static ConfigEntry<bool> QuickslotBarVertical, FoodBarVertical, MeadBarVertical;
        /// <summary>
        /// Scale of the food and mead bars, limited by their binding to 0.3 to 2.
        /// </summary>
        internal static ConfigEntry<float> FoodBarScale, MeadBarScale;
        /// <summary>
        /// Feeding and coin toggles, read by the eating and coin logic that Update ticks.
        /// </summary>
        internal static ConfigEntry<bool> AutoEat, AutoEatFoodSlots, AutoEatEarly, AutoStoreCoins;
        /// <summary>
        /// QuickslotsUseOnTarget decides the last argument of player.UseItem in UseSlot.
        /// </summary>
        internal static ConfigEntry<bool> AutoEquip, AutoShield, EnableWeapon2, ShowWeapon2OnBody, AutoShieldWithAxes, SharedFirstForCrafting, QuickslotsUseOnTarget;

        /// <summary>
        /// Visibility toggles for the panel, the HUD bar, the bow ammo display and the colours of
        /// other players.
        /// </summary>
        internal static ConfigEntry<bool> ShowPanel, ShowQuickslotBar, ShowBowAmmo, ShowOthersColors;
        /// <summary>
        /// Quickslot bar size and position; X is centred at 0 and Y is measured up from the bottom
        /// edge.
        /// </summary>
        internal static ConfigEntry<float> QuickslotBarScale, QuickslotBarX, QuickslotBarY;

        // Slots with a hotkey, in the order their keys are checked.
        internal static readonly GearSlot[] HotkeySlots = {
            GearSlot.Quick1, GearSlot.Quick2, GearSlot.Quick3, GearSlot.Quick4,
            GearSlot.Quick5, GearSlot.Quick6, GearSlot.Quick7, GearSlot.Quick8,
            GearSlot.Food1, GearSlot.Food2, GearSlot.Food3,
            GearSlot.Mead1, GearSlot.Mead2, GearSlot.Mead3,
            GearSlot.Custom1, GearSlot.Custom2, GearSlot.Custom3, GearSlot.Custom4,
            GearSlot.Custom5, GearSlot.Custom6, GearSlot.Custom7, GearSlot.Custom8,
            GearSlot.Custom9
        };


        /// <summary>
        /// Binds all settings, hooks the row-count change, runs the takeover and then patches; the
        /// order matters because patched code and the ticks read these entries.
        /// </summary>
        private void Awake()
        {
            // Set before anything else, so code reached from the calls below can already use
            // Instance and Log.
            Instance = this;
            Log = Logger;

            // AcceptableValueRange makes BepInEx clamp the value, so a file value of 9 is read as
            // 5.
            ExtraRows = Config.Bind("1 - Inventory", "ExtraGridRows", 3,
                new ConfigDescription("Rows added to the inventory grid on top of vanilla's 4 (and the rows bought from the trader). Reducing it is refused while the rows that would disappear still hold items.",
                    new AcceptableValueRange<int>(0, 5)));
            // Range 1 to 3, where 1 keeps only the single vanilla slot; the utility binding below
            // follows the same rule.
            TrinketSlots = Config.Bind("1 - Inventory", "TrinketSlots", 1,
                new ConfigDescription("How many trinket slots the panel has (1 = only the vanilla slot). An item in a slot that is switched off goes back into the inventory grid.",
                    new AcceptableValueRange<int>(1, 3)));
            UtilitySlots = Config.Bind("1 - Inventory", "UtilitySlots", 1,
                new ConfigDescription("How many utility slots the panel has (1 = only the vanilla slot). An item in a slot that is switched off goes back into the inventory grid.",
                    new AcceptableValueRange<int>(1, 3)));
            FoodSlots = Config.Bind("1 - Inventory", "FoodSlots", 3,
                new ConfigDescription("How many food slots the panel has. An item in a slot that is switched off goes back into the inventory grid.",
                    new AcceptableValueRange<int>(0, 3)));
            MeadSlots = Config.Bind("1 - Inventory", "MeadSlots", 3,
                new ConfigDescription("How many mead slots the panel has. An item in a slot that is switched off goes back into the inventory grid.",
                    new AcceptableValueRange<int>(0, 3)));
            QuickslotCount = Config.Bind("1 - Inventory", "QuickslotCount", 8,
                new ConfigDescription("How many quickslots the panel has. An item in a slot that is switched off goes back into the inventory grid.",
                    new AcceptableValueRange<int>(0, 8)));
            // Binds keys CustomSlot1, CustomSlot2 and so on, because names use i + 1; an empty
            // string is the default.
            for (int i = 0; i < CustomSlotPrefabs.Length; i++)
            {
                CustomSlotPrefabs[i] = Config.Bind("1 - Inventory", "CustomSlot" + (i + 1), "",
                    "Prefab names of the items custom slot " + (i + 1) + " takes, comma separated (e.g. Wishbone,Demister). " +
                    "Works for items of other mods too. Empty = the slot is not shown. Names are the prefab names, not the display names (a mod's page or the item's spawn command shows them).");
            }

            // Empty by default, so no set is switched by key until the user binds one.
            KeySet1 = Config.Bind("2 - Hotkeys", "Set1", KeyboardShortcut.Empty, "Switch to equipment set 1.");
            // The description ties the key's emptiness to the swap behaviour, which Update reaches
            // only through Holster.HasOwnKey.
            Weapon2SwapKey = Config.Bind("2 - Hotkeys", "Weapon2Swap", KeyboardShortcut.Empty,
                "Swaps the weapon in hand with the Weapon 2 slot. Empty: the vanilla hide key (R) swaps. Set: only this key swaps and R is vanilla again.");
            KeySet2 = Config.Bind("2 - Hotkeys", "Set2", KeyboardShortcut.Empty, "Switch to equipment set 2.");
            KeySet3 = Config.Bind("2 - Hotkeys", "Set3", KeyboardShortcut.Empty, "Switch to equipment set 3.");
            KeyNextSet = Config.Bind("2 - Hotkeys", "NextSet", KeyboardShortcut.Empty, "Cycle to the next equipment set.");
            // Quickslots 1-4 on Z, B, N, H, ammo on Alt+1-3, everything else unbound.
            KeyCode[] defaults = { KeyCode.Z, KeyCode.B, KeyCode.N, KeyCode.H };
            // One setting per quickslot, with names starting at Quickslot1.
            for (int i = 0; i < KeyQuickslots.Length; i++)
            {
                // Indices 0 to 3 take Z, B, N and H; any index past the defaults array is left
                // unbound.
                var fallback = i < defaults.Length ? new KeyboardShortcut(defaults[i]) : KeyboardShortcut.Empty;
                KeyQuickslots[i] = Config.Bind("2 - Hotkeys", "Quickslot" + (i + 1), fallback,
                    "Use the item in Gearhold quickslot " + (i + 1) + " of the active set (eat, drink, equip).");
            }
            // KeyCode.Alpha1 + i uses the digit keys being consecutive in the enum, so i = 0 gives
            // Alt+1 and i = 2 gives Alt+3.
            for (int i = 0; i < KeyAmmo.Length; i++)
                KeyAmmo[i] = Config.Bind("2 - Hotkeys", "Ammo" + (i + 1), new KeyboardShortcut(KeyCode.Alpha1 + i, KeyCode.LeftAlt),
                    "Select the ammo in Gearhold ammo slot " + (i + 1) + " of the active set.");
            // Food, mead and custom keys start unbound and can also be changed from the panel.
            for (int i = 0; i < KeyFood.Length; i++)
                KeyFood[i] = Config.Bind("2 - Hotkeys", "Food" + (i + 1), KeyboardShortcut.Empty,
                    "Eat the food in Gearhold food slot " + (i + 1) + " of the active set. Also editable in the panel.");
            for (int i = 0; i < KeyMead.Length; i++)
                KeyMead[i] = Config.Bind("2 - Hotkeys", "Mead" + (i + 1), KeyboardShortcut.Empty,
                    "Drink the mead in Gearhold mead slot " + (i + 1) + " of the active set. Also editable in the panel.");
            for (int i = 0; i < KeyCustom.Length; i++)
                KeyCustom[i] = Config.Bind("2 - Hotkeys", "Custom" + (i + 1), KeyboardShortcut.Empty,
                    "Use the item in custom slot " + (i + 1) + " of the active set (eat, drink, equip). Also editable in the panel.");

            // Behaviour toggles; only their stored value is read elsewhere, and nothing here
            // reacts to a change.
            AutoEquip = Config.Bind("3 - Behaviour", "AutoEquip", true,
                "Equip newly picked-up or crafted gear when the matching slot of the active set is empty. Never replaces equipped gear.");
            AutoShield = Config.Bind("3 - Behaviour", "AutoShield", true,
                "Equip the active set's shield (shield cell) together with a one-handed weapon.");
            AutoShieldWithAxes = Config.Bind("3 - Behaviour", "AutoShieldWithAxes", true,
                "AutoShield also takes the shield for one-handed axes. Off: an axe stays alone in hand (other one-handers still get the shield).");
            EnableWeapon2 = Config.Bind("3 - Behaviour", "EnableWeapon2", true,
                "Weapon 2 slot between food and mead; the hide key (R) swaps it with the weapon in hand. Off: no slot, R is vanilla again (a weapon still lying in the slot goes back into the inventory).");
            ShowWeapon2OnBody = Config.Bind("3 - Behaviour", "ShowWeapon2OnBody", true,
                "Wear the weapon of the Weapon 2 slot on the body (hip or back, the mounts vanilla uses for a weapon put away with R). Other players see it too.");
            SharedFirstForCrafting = Config.Bind("3 - Behaviour", "SharedFirstForCrafting", true,
                "Crafting and building take resources from the inventory grid before touching the Gearhold slots (e.g. quickslot food).");
            QuickslotsUseOnTarget = Config.Bind("3 - Behaviour", "QuickslotsUseOnTarget", false,
                "Like the vanilla hotbar: a quickslot key used while looking at an item stand, mannequin, fire, pet, ... hands the item to it. Off (default): quickslot keys only eat, drink or equip and never give an item away.");
            AutoEat = Config.Bind("3 - Behaviour", "AutoEat", false,
                "Eat food from the active set's quickslots automatically when one of your three food slots is empty.");
            AutoEatFoodSlots = Config.Bind("3 - Behaviour", "AutoEatFoodSlots", true,
                "Eat from the active set's food slots automatically when one of your three food slots is empty (food slots first, then quickslots with AutoEat).");
            AutoEatEarly = Config.Bind("3 - Behaviour", "AutoEatEarly", false,
                "With AutoEat: also eat as soon as the game lets you eat a food again (at half its time), so no food slot runs empty.");
            AutoStoreCoins = Config.Bind("3 - Behaviour", "AutoStoreCoins", true,
                "Move the coins you carry into the coin slot (top right of the panel) on their own. Coins there weigh nothing.");

            // UI toggles and HUD positions; the X ranges reach -4000 so that a bar can sit left of
            // centre.
            ShowPanel = Config.Bind("4 - UI", "ShowPanel", true,
                "Show the Gearhold panel in the middle of the inventory screen.");
            ShowQuickslotBar = Config.Bind("4 - UI", "ShowQuickslotBar", true,
                "Show the occupied quickslots of the active set with their hotkeys at the bottom centre of the screen.");
            ShowBowAmmo = Config.Bind("4 - UI", "ShowBowAmmo", true,
                "Under a bow in the hotbar, show the fitting arrows of the Gearhold ammo slots with their amount; the ammo in use is highlighted.");
            ShowOthersColors = Config.Bind("4 - UI", "ShowOthersColors", true,
                "See the dyes and weapon glow colours other players with Gearhold chose for their gear. Your own colours are sent to them regardless.");
            QuickslotBarScale = Config.Bind("4 - UI", "QuickslotBarScale", 0.75f,
                new ConfigDescription("Size of the quickslot bar on the HUD (1 = size of the vanilla hotbar).", new AcceptableValueRange<float>(0.3f, 2f)));
            QuickslotBarX = Config.Bind("4 - UI", "QuickslotBarX", 0f,
                new ConfigDescription("Left/right position of the quickslot bar (0 = centre). Easiest set with the settings gear in the panel (bottom right).", new AcceptableValueRange<float>(-4000f, 4000f)));
            QuickslotBarY = Config.Bind("4 - UI", "QuickslotBarY", 14f,
                new ConfigDescription("Height of the quickslot bar above the bottom edge. Easiest set with the settings gear in the panel (bottom right).", new AcceptableValueRange<float>(0f, 4000f)));

            FoodBarX = Config.Bind("4 - UI", "FoodBarX", -700f,
                new ConfigDescription("Left/right position of the food bar on the HUD (0 = centre).", new AcceptableValueRange<float>(-4000f, 4000f)));
            FoodBarY = Config.Bind("4 - UI", "FoodBarY", 40f,
                new ConfigDescription("Height of the food bar above the bottom edge.", new AcceptableValueRange<float>(0f, 4000f)));
            MeadBarX = Config.Bind("4 - UI", "MeadBarX", 380f,
                new ConfigDescription("Left/right position of the mead bar on the HUD (0 = centre).", new AcceptableValueRange<float>(-4000f, 4000f)));
            MeadBarY = Config.Bind("4 - UI", "MeadBarY", 14f,
                new ConfigDescription("Height of the mead bar above the bottom edge.", new AcceptableValueRange<float>(0f, 4000f)));
            QuickslotBarVertical = Config.Bind("4 - UI", "QuickslotBarVertical", false, "Show the quickslot bar as a column instead of a row.");
            FoodBarVertical = Config.Bind("4 - UI", "FoodBarVertical", false, "Show the food bar as a column instead of a row.");
            MeadBarVertical = Config.Bind("4 - UI", "MeadBarVertical", false, "Show the mead bar as a column instead of a row.");
            FoodBarScale = Config.Bind("4 - UI", "FoodBarScale", 0.75f,
                new ConfigDescription("Size of the food bar on the HUD (1 = size of the vanilla hotbar).", new AcceptableValueRange<float>(0.3f, 2f)));
            MeadBarScale = Config.Bind("4 - UI", "MeadBarScale", 0.75f,
                new ConfigDescription("Size of the mead bar on the HUD (1 = size of the vanilla hotbar).", new AcceptableValueRange<float>(0.3f, 2f)));

            // Only the row count re-applies the layout at once, passing the local player of that
            // moment, which is null while no world is loaded.
            ExtraRows.SettingChanged += (_, __) => Topology.Apply(Player.m_localPlayer);

            // Before the Harmony patches are applied.
            PathOfValheiman.TakeOverEquipment();
            // Created after the takeover call so that call runs before any patch of this assembly
            // is in place.
            _harmony = new Harmony(ModGuid);
            // PatchAll scans this assembly for Harmony patch classes and applies each one.
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
            Log.LogInfo(ModName + " v" + ModVersion + " loaded.");
        }


        /// <summary>
        /// Runs the per-frame subsystems for the local player, then at most one hotkey action per
        /// frame.
        /// </summary>
        private void Update()
        {
            // While a rebind is listening, nothing else runs, so the key being captured does not
            // also trigger its current action.
            if (KeyRebinder.Tick()) return; // listening for a new hotkey combination
            Player player = Player.m_localPlayer;
            // Skips all ticks and keys until a local player exists and its Gearhold state is
            // ready.
            if (player == null || !GearholdState.IsReady(player)) return;
            // These ticks run even while menus or text fields take input, because the InputBlocked
            // check comes after them.
            TextureExport.Tick();
            WeaponEffectsExport.Tick();
            Equipment.LateShieldCheck(player);
            Trinkets.Tick(player);
            Coins.Tick(player);
            Topology.KeepHeight(player);
            Patches.AutoEat.Tick(player);
            Holster.Tick(player);
            HolsterVisual.Tick(player);
            Transmog.Tick(player);
            ColorSync.Tick(player);

            // From here on only key handling follows; chat, console, menus, the map, the store,
            // the inventory and build selection all stop it.
            if (InputBlocked()) return;

            // Ammo keys first, then the Weapon 2 swap, the set keys and the slot hotkeys.
            for (int i = 0; i < KeyAmmo.Length; i++)
                if (Pressed(KeyAmmo[i].Value)) { Equipment.SelectAmmo(player, i); return; }
            // The dedicated swap key is only checked when Holster reports an own key in use.
            if (Holster.HasOwnKey && Pressed(Weapon2SwapKey.Value)) { Holster.SwapByKey(player); return; }
            if (Pressed(KeySet1.Value)) { SetSwitcher.TrySwitch(player, 0); return; }
            if (Pressed(KeySet2.Value)) { SetSwitcher.TrySwitch(player, 1); return; }
            if (Pressed(KeySet3.Value)) { SetSwitcher.TrySwitch(player, 2); return; }
            // The next set wraps around by modulo: with SetCount 3 and active set 2, (2 + 1) % 3
            // gives set 0.
            if (Pressed(KeyNextSet.Value)) { SetSwitcher.TrySwitch(player, (GearholdState.ActiveSet(player) + 1) % Topology.SetCount); return; }
            // The slots are checked in HotkeySlots order, so if two slots share a shortcut only
            // the earlier one fires.
            foreach (GearSlot slot in HotkeySlots)
            {
                // KeyFor returns null for a slot with no hotkey array, and the null check skips
                // it.
                ConfigEntry<KeyboardShortcut> key = KeyFor(slot);
                if (key != null && Pressed(key.Value)) { UseSlot(player, slot); return; }
            }
        }

        /// <summary>
        /// Hotkey of a quickslot, food, mead or custom slot (null for the others).
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> KeyFor(GearSlot slot)
        {
            // The key index is the offset from the first slot of the kind: Quick3 minus Quick1 is
            // 2, so KeyQuickslots[2] is returned; this depends on the enum members being
            // consecutive.
            if (slot >= GearSlot.Quick1 && slot <= GearSlot.Quick8) return KeyQuickslots[(int)slot - (int)GearSlot.Quick1];
            if (Topology.IsFoodSlot(slot)) return KeyFood[(int)slot - (int)GearSlot.Food1];
            if (Topology.IsMeadSlot(slot)) return KeyMead[(int)slot - (int)GearSlot.Mead1];
            if (Topology.IsCustomSlot(slot)) return KeyCustom[(int)slot - (int)GearSlot.Custom1];
            // Any other slot kind has no rebindable key.
            return null;
        }

        /// <summary>
        /// Gives "" both for slots without a key entry and for unbound keys, because FormatKey
        /// returns "" for KeyCode.None.
        /// </summary>
        internal static string KeyLabel(GearSlot slot)
        {
            ConfigEntry<KeyboardShortcut> key = KeyFor(slot);
            return key == null ? "" : FormatKey(key.Value);
        }

        /// <summary>
        /// Uses the item of the quickslot with the given index.
        /// </summary>
        internal static void UseQuickslot(Player player, int index) { UseSlot(player, Topology.QuickSlot(index)); }

        /// <summary>
        /// Uses the item of a slot like its hotkey. Nothing happens while the slot is empty or the player is dead, in a cutscene or teleporting.
        /// </summary>
        internal static void UseSlot(Player player, GearSlot slot)
        {
            // The item is looked up before the state checks, and an empty slot ends the call.
            var item = Equipment.ItemIn(player, slot);
            if (item == null || player.IsDead() || player.InCutscene() || player.IsTeleporting()) return;
            // Only with QuickslotsUseOnTarget may the item go to what the player looks at.
            player.UseItem(null, item, !QuickslotsUseOnTarget.Value);
        }

        /// <summary>
        /// ammoSlot must be below KeyAmmo.Length, or the array access throws.
        /// </summary>
        internal static string AmmoKeyLabel(int ammoSlot) { return FormatKey(KeyAmmo[ammoSlot].Value); }

        /// <summary>
        /// Writes modifiers first, each followed by "+", then the main key; Alt with Alpha1 gives
        /// "Alt+1".
        /// </summary>
        internal static string FormatKey(KeyboardShortcut shortcut)
        {
            // An unbound shortcut gives an empty label instead of "None".
            if (shortcut.MainKey == KeyCode.None) return "";
            string text = "";
            foreach (KeyCode modifier in shortcut.Modifiers) text += KeyName(modifier) + "+";
            return text + KeyName(shortcut.MainKey);
        }

        /// <summary>
        /// Short display names for keys; any key not handled below falls back to its KeyCode enum
        /// name.
        /// </summary>
        private static string KeyName(KeyCode key)
        {
            // Digit keys print as the bare digit through enum subtraction, so Alpha7 gives "7" and
            // Keypad7 gives "Num7".
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9) return (key - KeyCode.Alpha0).ToString();
            if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9) return "Num" + (key - KeyCode.Keypad0);
            switch (key)
            {
                // Left and right modifier keys share one label.
                case KeyCode.LeftAlt: case KeyCode.RightAlt: return "Alt";
                case KeyCode.LeftShift: case KeyCode.RightShift: return "Shift";
                case KeyCode.LeftControl: case KeyCode.RightControl: return "Ctrl";
                case KeyCode.LeftBracket: return "[";
                case KeyCode.RightBracket: return "]";
                case KeyCode.Semicolon: return ";";
                case KeyCode.Quote: return "'";
                case KeyCode.Comma: return ",";
                case KeyCode.Period: return ".";
                case KeyCode.Slash: return "/";
                case KeyCode.Backslash: return "\\";
                case KeyCode.Minus: return "-";
                case KeyCode.Equals: return "=";
                case KeyCode.BackQuote: return "`";
                case KeyCode.KeypadPlus: return "Num+";
                case KeyCode.KeypadMinus: return "Num-";
                case KeyCode.KeypadMultiply: return "Num*";
                case KeyCode.KeypadDivide: return "Num/";
                // Mouse3 and Mouse4 are shown as M4 and M5, counting the mouse buttons from one.
                case KeyCode.Mouse3: return "M4";
                case KeyCode.Mouse4: return "M5";
                default: return key.ToString();
            }
        }

        /// <summary>
        /// True while all modifiers of a hotkey with modifiers on this main key are held.
        /// </summary>
        internal static bool ModifiedHotkeyHeld(KeyCode mainKey)
        {
            // True only for a shortcut on this main key that has at least one modifier, with all
            // its modifiers held; with Ammo1 bound to Alt+1 and Alt held, Alpha1 gives true.
            foreach (ConfigEntry<KeyboardShortcut> entry in AllHotkeys())
            {
                KeyboardShortcut shortcut = entry.Value;
                if (shortcut.MainKey != mainKey) continue;
                // "any" is needed because "all" stays true when there are no modifiers, and a
                // shortcut without modifiers must not count.
                bool any = false;
                bool all = true;
                foreach (KeyCode modifier in shortcut.Modifiers) { any = true; all &= ZInput.GetKey(modifier); }
                if (any && all) return true;
            }
            return false;
        }

        /// <summary>
        /// Yields lazily in a fixed order: the slot arrays, then the set keys, then the swap key;
        /// each entry is null before Awake.
        /// </summary>
        internal static IEnumerable<ConfigEntry<KeyboardShortcut>> AllHotkeys()
        {
            foreach (var key in KeyQuickslots) yield return key;
            foreach (var key in KeyAmmo) yield return key;
            foreach (var key in KeyFood) yield return key;
            foreach (var key in KeyMead) yield return key;
            foreach (var key in KeyCustom) yield return key;
            yield return KeySet1; yield return KeySet2; yield return KeySet3; yield return KeyNextSet;
            yield return Weapon2SwapKey;
        }

        /// <summary>
        /// Runs after every Update of the frame and without the player or readiness checks that
        /// Update makes.
        /// </summary>
        private void LateUpdate()
        {
            GearholdPanel.Tick();
            GearholdHud.Tick();
        }

        // ---------------------------------------------------------------- input

        private static readonly Func<Player, bool> s_takeInput =
            AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));

        /// <summary>
        /// Calls the player's TakeInput through a delegate that AccessTools builds once by name,
        /// and blocks input when there is no player.
        /// </summary>
        private static bool InputBlocked()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !s_takeInput(player)) return true;
            // An open chat box blocks the hotkeys, so typing does not fire them.
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            // With the inventory open the hotkeys are off too, so keys pressed over the panel do
            // nothing here.
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() ||
                Minimap.IsOpen() || StoreGui.IsVisible() || InventoryGui.IsVisible() || Hud.IsPieceSelectionVisible())
                return true;
            return TextFieldFocused();
        }

        /// <summary>
        /// Whether a text field has keyboard focus, legacy UI or TextMeshPro.
        /// </summary>
        internal static bool TextFieldFocused()
        {
            // Only the object the EventSystem has selected is checked, and with no EventSystem
            // nothing counts as focused.
            GameObject go = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (go == null) return false;
            // TextMeshPro fields are checked before legacy InputField; a focused field of either
            // kind counts.
            TMP_InputField tmpField = go.GetComponent<TMP_InputField>();
            if (tmpField != null && tmpField.isFocused) return true;
            InputField field = go.GetComponent<InputField>();
            return field != null && field.isFocused;
        }

        /// <summary>
        /// Main key pressed this frame together with all modifier keys.
        /// </summary>
        private static bool Pressed(KeyboardShortcut shortcut)
        {
            // GetKeyDown is true only on the frame the key goes down, so holding a key does not
            // repeat the action.
            if (shortcut.MainKey == KeyCode.None || !ZInput.GetKeyDown(shortcut.MainKey)) return false;
            // Only the listed modifiers are checked and extra held keys are ignored, so
            // Shift+Alt+1 still matches Alt+1.
            foreach (KeyCode modifier in shortcut.Modifiers)
                if (!ZInput.GetKey(modifier)) return false;
            return true;
        }

        /// <summary>
        /// The null-conditional call covers the case where Awake ended before the Harmony instance
        /// was created.
        /// </summary>
        private void OnDestroy() { _harmony?.UnpatchSelf(); }
    }
}
