/*
 * Runs as the BepInEx entry point of the gear mod. Awake binds every config entry into static
 * fields that other classes read, hooks ExtraRows so a change re-applies the grid topology, calls
 * PathOfValheiman.TakeOverEquipment and then applies every Harmony patch in the assembly. Each
 * frame, Update first gives KeyRebinder a chance to consume the frame, then ticks the per-player
 * systems once GearholdState reports the local player ready, and only then dispatches hotkeys,
 * where the first match wins. LateUpdate ticks the panel and HUD every frame with no readiness or
 * input check.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using BraneNo.Core;
using BraneNo.Patches;
using BraneNo.UI;
using UnityEngine;

namespace BraneNo
{
    /// <summary>
    /// BepInEx refuses to load this plugin while either incompatible plugin is installed. The two
    /// soft dependencies only make BepInEx load this plugin after them when they are present, and
    /// nothing fails when they are absent.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInIncompatibility("shudnal.ExtraSlots")] // only one mod may rewire the equipment slots
    [BepInIncompatibility("Azumatt.AzuExtendedPlayerInventory")] // only one mod may rewire the equipment slots
    [BepInDependency("com.ellenor.storeandcraft", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("treextr.pathofvalheiman", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Doubles as the Harmony id in Awake, so UnpatchSelf in OnDestroy removes only the patches
        /// made under this id.
        /// </summary>
        public const string ModGuid = "com.ellenor.gearhold";
        public const string ModName = "Ellenor's Gearhold";
        public const string ModVersion = "1.3.8";

        /// <summary>
        /// Both are assigned at the start of Awake and stay null until then, so static helpers must
        /// not log before the plugin has woken.
        /// </summary>
        internal static Plugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }

        // --- config (BepInEx cfg) ---
        internal static ConfigEntry<int> ExtraRows, TrinketSlots, UtilitySlots;
        /// <summary>
        /// Each defaults to KeyboardShortcut.Empty, whose MainKey is None, and Pressed treats that
        /// as unbound.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> KeySet1, Weapon2SwapKey, KeySet2, KeySet3, KeyNextSet;
        /// <summary>
        /// Index i holds the key for GearSlot.Quick1 + i, which is the offset KeyFor relies on.
        /// </summary>
        internal static readonly ConfigEntry<KeyboardShortcut>[] KeyQuickslots = new ConfigEntry<KeyboardShortcut>[8];
        internal static readonly ConfigEntry<KeyboardShortcut>[] KeyAmmo = new ConfigEntry<KeyboardShortcut>[3]; // alt+1..3: select ammo out of a set
        internal static readonly ConfigEntry<KeyboardShortcut>[] KeyFood = new ConfigEntry<KeyboardShortcut>[3];
        internal static readonly ConfigEntry<KeyboardShortcut>[] KeyMead = new ConfigEntry<KeyboardShortcut>[3];
        /// <summary>
        /// The order here is the order Update tests the slot keys. When two of these keys go down
        /// in the same frame, only the earlier slot is used.
        /// </summary>
        internal static readonly GearSlot[] HotkeySlots = new[] { GearSlot.Quick1, GearSlot.Quick2, GearSlot.Quick3, GearSlot.Quick4, GearSlot.Quick5, GearSlot.Quick6, GearSlot.Quick7, GearSlot.Quick8, GearSlot.Food1, GearSlot.Food2, GearSlot.Food3, GearSlot.Mead1, GearSlot.Mead2, GearSlot.Mead3 };
        internal static ConfigEntry<float> FoodBarX, FoodBarY, MeadBarX, MeadBarY;
        internal static ConfigEntry<bool> QuickslotBarVertical, FoodBarVertical, MeadBarVertical;
        internal static ConfigEntry<float> FoodBarScale, MeadBarScale;
        internal static ConfigEntry<bool> AutoEquip, AutoShield, EnableWeapon2, ShowWeapon2OnBody, AutoShieldWithAxes, SharedFirstForCrafting, QuickslotsUseOnTarget, AutoEat, AutoEatFoodSlots, AutoEatEarly, AutoStoreCoins;
        internal static ConfigEntry<bool> ShowPanel, ShowQuickslotBar, ShowBowAmmo;
        internal static ConfigEntry<float> QuickslotBarScale, QuickslotBarX, QuickslotBarY;

        /// <summary>
        /// Kept so OnDestroy can remove exactly the patches applied in Awake.
        /// </summary>
        Harmony _harmony;

        void Awake()
        {
            // Set before any Bind call so the static properties are valid for everything that
            // follows, including patches applied at the end of Awake.
            Instance = this; Log = Logger;
            // The range clamps values outside 0..5 that are typed into the cfg file.
            ExtraRows = Config.Bind("1 - Inventory", "ExtraGridRows", 3, new ConfigDescription("Rows added to the inventory grid on top of vanilla's 4 (and the rows bought from the trader). Reducing it is refused while the rows that would disappear still hold items.", new AcceptableValueRange<int>(0, 5)));
            TrinketSlots = Config.Bind("1 - Inventory", "TrinketSlots", 1, new ConfigDescription("How many trinket slots the panel has (1 = only the vanilla slot). An item in a slot that is switched off goes back into the inventory grid.", new AcceptableValueRange<int>(1, 3)));
            UtilitySlots = Config.Bind("1 - Inventory", "UtilitySlots", 1, new ConfigDescription("How many utility slots the panel has (1 = only the vanilla slot). An item in a slot that is switched off goes back into the inventory grid.", new AcceptableValueRange<int>(1, 3)));

            KeySet1 = Config.Bind("2 - Hotkeys", "Set1", KeyboardShortcut.Empty, "Switch to equipment set 1.");
            Weapon2SwapKey = Config.Bind("2 - Hotkeys", "Weapon2Swap", KeyboardShortcut.Empty, "Swaps the weapon in hand with the Weapon 2 slot. Empty: the vanilla hide key (R) swaps. Set: only this key swaps and R is vanilla again.");
            KeySet2 = Config.Bind("2 - Hotkeys", "Set2", KeyboardShortcut.Empty, "Switch to equipment set 2.");
            KeySet3 = Config.Bind("2 - Hotkeys", "Set3", KeyboardShortcut.Empty, "Switch to equipment set 3.");
            KeyNextSet = Config.Bind("2 - Hotkeys", "NextSet", KeyboardShortcut.Empty, "Cycle to the next equipment set.");
            // Only the first four quickslots get default keys. For example, index 1 gets B, and
            // indexes 4..7 fall outside quickDefaults and stay unbound.
            var quickDefaults = new[] { KeyCode.Z, KeyCode.B, KeyCode.N, KeyCode.H };
            for (var index = 0; index < KeyQuickslots.Length; index++)
            {
                var defaultKey = index < quickDefaults.Length ? new KeyboardShortcut(quickDefaults[index]) : KeyboardShortcut.Empty;
                KeyQuickslots[index] = Config.Bind("2 - Hotkeys", "Quickslot" + (index + 1), defaultKey, "Use the item in Gearhold quickslot " + (index + 1) + " of the active set (eat, drink, equip).");
            }

            // alt+1/2/3 picks out of a set the ammo in the matching ammo slot
            for (var index = 0; index < KeyAmmo.Length; index++) KeyAmmo[index] = Config.Bind("2 - Hotkeys", "Ammo" + (index + 1), new KeyboardShortcut(KeyCode.Alpha1 + index, KeyCode.LeftAlt), "Select the ammo in Gearhold ammo slot " + (index + 1) + " of the active set.");
            // food and mead bind to one slot directly
            for (var index = 0; index < KeyFood.Length; index++) KeyFood[index] = Config.Bind("2 - Hotkeys", "Food" + (index + 1), KeyboardShortcut.Empty, "Eat the food in Gearhold food slot " + (index + 1) + " of the active set. Also editable in the panel.");
            // The ammo loop above builds its defaults as KeyCode.Alpha1 + index with LeftAlt,
            // giving Alt+1, Alt+2 and Alt+3. Food and mead get no defaults.
            for (var index = 0; index < KeyMead.Length; index++) KeyMead[index] = Config.Bind("2 - Hotkeys", "Mead" + (index + 1), KeyboardShortcut.Empty, "Drink the mead in Gearhold mead slot " + (index + 1) + " of the active set. Also editable in the panel.");

            // The classes that act on these flags read .Value at use time, so a change in the cfg
            // or a config manager applies without a restart.
            AutoEquip = Config.Bind("3 - Behaviour", "AutoEquip", true, "Equip newly picked-up or crafted gear when the matching slot of the active set is empty. Never replaces equipped gear.");
            AutoShield = Config.Bind("3 - Behaviour", "AutoShield", true, "Equip the active set's shield (shield cell) together with a one-handed weapon.");
            AutoShieldWithAxes = Config.Bind("3 - Behaviour", "AutoShieldWithAxes", true, "AutoShield also takes the shield for one-handed axes. Off: an axe stays alone in hand (other one-handers still get the shield).");
            EnableWeapon2 = Config.Bind("3 - Behaviour", "EnableWeapon2", true, "Weapon 2 slot between food and mead; the hide key (R) swaps it with the weapon in hand. Off: no slot, R is vanilla again (a weapon still lying in the slot goes back into the inventory).");
            ShowWeapon2OnBody = Config.Bind("3 - Behaviour", "ShowWeapon2OnBody", true, "Wear the weapon of the Weapon 2 slot on the body (hip or back, the mounts vanilla uses for a weapon put away with R). Other players see it too.");
            SharedFirstForCrafting = Config.Bind("3 - Behaviour", "SharedFirstForCrafting", true, "Crafting and building take resources from the inventory grid before touching the Gearhold slots (e.g. quickslot food).");
            QuickslotsUseOnTarget = Config.Bind("3 - Behaviour", "QuickslotsUseOnTarget", false, "Like the vanilla hotbar: a quickslot key used while looking at an item stand, mannequin, fire, pet, ... hands the item to it. Off (default): quickslot keys only eat, drink or equip and never give an item away.");
            AutoEat = Config.Bind("3 - Behaviour", "AutoEat", false, "Eat food from the active set's quickslots automatically when one of your three food slots is empty.");
            AutoEatFoodSlots = Config.Bind("3 - Behaviour", "AutoEatFoodSlots", true, "Eat from the active set's food slots automatically when one of your three food slots is empty (food slots first, then quickslots with AutoEat).");
            AutoEatEarly = Config.Bind("3 - Behaviour", "AutoEatEarly", false, "With AutoEat: also eat as soon as the game lets you eat a food again (at half its time), so no food slot runs empty.");
            AutoStoreCoins = Config.Bind("3 - Behaviour", "AutoStoreCoins", true, "Move the coins you carry into the coin slot (top right of the panel) on their own. Coins there weigh nothing.");

            ShowPanel = Config.Bind("4 - UI", "ShowPanel", true, "Show the Gearhold panel in the middle of the inventory screen.");
            ShowQuickslotBar = Config.Bind("4 - UI", "ShowQuickslotBar", true, "Show the occupied quickslots of the active set with their hotkeys at the bottom centre of the screen.");
            ShowBowAmmo = Config.Bind("4 - UI", "ShowBowAmmo", true, "Under a bow in the hotbar, show the fitting arrows of the Gearhold ammo slots with their amount; the ammo in use is highlighted.");
            // The three scales share the 0.3..2 range, where 1 matches the vanilla hotbar.
            QuickslotBarScale = Config.Bind("4 - UI", "QuickslotBarScale", 0.75f, new ConfigDescription("Size of the quickslot bar on the HUD (1 = size of the vanilla hotbar).", new AcceptableValueRange<float>(0.3f, 2f)));
            // Positions share a ±4000 range on X and 0..4000 on Y.
            QuickslotBarX = Config.Bind("4 - UI", "QuickslotBarX", 0f, new ConfigDescription("Left/right position of the quickslot bar (0 = centre). Easiest set with the settings gear in the panel (bottom right).", new AcceptableValueRange<float>(-4000f, 4000f)));
            QuickslotBarY = Config.Bind("4 - UI", "QuickslotBarY", 14f, new ConfigDescription("Height of the quickslot bar above the bottom edge. Easiest set with the settings gear in the panel (bottom right).", new AcceptableValueRange<float>(0f, 4000f)));
            FoodBarX = Config.Bind("4 - UI", "FoodBarX", -700f, new ConfigDescription("Left/right position of the food bar on the HUD (0 = centre).", new AcceptableValueRange<float>(-4000f, 4000f)));
            FoodBarY = Config.Bind("4 - UI", "FoodBarY", 40f, new ConfigDescription("Height of the food bar above the bottom edge.", new AcceptableValueRange<float>(0f, 4000f)));
            MeadBarX = Config.Bind("4 - UI", "MeadBarX", 380f, new ConfigDescription("Left/right position of the mead bar on the HUD (0 = centre).", new AcceptableValueRange<float>(-4000f, 4000f)));
            MeadBarY = Config.Bind("4 - UI", "MeadBarY", 14f, new ConfigDescription("Height of the mead bar above the bottom edge.", new AcceptableValueRange<float>(0f, 4000f)));
            QuickslotBarVertical = Config.Bind("4 - UI", "QuickslotBarVertical", false, "Show the quickslot bar as a column instead of a row.");
            FoodBarVertical = Config.Bind("4 - UI", "FoodBarVertical", false, "Show the food bar as a column instead of a row.");
            MeadBarVertical = Config.Bind("4 - UI", "MeadBarVertical", false, "Show the mead bar as a column instead of a row.");
            FoodBarScale = Config.Bind("4 - UI", "FoodBarScale", 0.75f, new ConfigDescription("Size of the food bar on the HUD (1 = size of the vanilla hotbar).", new AcceptableValueRange<float>(0.3f, 2f)));
            MeadBarScale = Config.Bind("4 - UI", "MeadBarScale", 0.75f, new ConfigDescription("Size of the mead bar on the HUD (1 = size of the vanilla hotbar).", new AcceptableValueRange<float>(0.3f, 2f)));

            // Fires on every change of the value, also while no world is loaded, and passes
            // whatever Player.m_localPlayer is at that moment, which can be null.
            ExtraRows.SettingChanged += (_, _) => Topology.Apply(Player.m_localPlayer);

            // Runs before PatchAll, so it happens before any of this assembly's Harmony patches
            // are active.
            PathOfValheiman.TakeOverEquipment();
            _harmony = new Harmony(ModGuid);
            // PatchAll scans this assembly for Harmony patch classes and applies them all under
            // the id above.
            _harmony.PatchAll(System.Reflection.Assembly.GetExecutingAssembly());
            Logger.LogInfo(ModName + " v" + ModVersion + " loaded.");
        }

        /// <summary>
        /// The order matters. The state ticks run before the input check, so they keep running
        /// while menus or the inventory are open. Only hotkey handling stops there.
        /// </summary>
        void Update()
        {
            // A true result skips the rest of the frame, including the player ticks.
            if (KeyRebinder.Tick()) return;
            var player = Player.m_localPlayer;
            // Without a local player or ready state, neither ticks nor hotkeys run.
            if (player == null || !GearholdState.IsReady(player)) return;
            Equipment.LateShieldCheck(player);
            Trinkets.Tick(player);
            Coins.Tick(player);
            Topology.KeepHeight(player);
            Patches.AutoEat.Tick(player);
            Holster.Tick(player);
            HolsterVisual.Tick(player);
            Transmog.Tick(player);

            // Everything below only reacts to keys, and each branch returns, so at most one hotkey
            // action happens per frame.
            if (InputBlocked()) return;
            // Ammo keys are tested before all others. Since Pressed ignores extra held modifiers,
            // a plain key on the same main key would lose to Alt+1..3 here.
            for (var index = 0; index < KeyAmmo.Length; index++)
                if (Pressed(KeyAmmo[index].Value)) { Equipment.SelectAmmo(player, index); return; }
            // The swap key is consulted only when Holster.HasOwnKey is true, so an unset key
            // leaves the swap to Holster's own handling.
            if (Holster.HasOwnKey && Pressed(Weapon2SwapKey.Value)) { Holster.SwapByKey(player); return; }
            if (Pressed(KeySet1.Value)) { SetSwitcher.TrySwitch(player, 0); return; }
            if (Pressed(KeySet2.Value)) { SetSwitcher.TrySwitch(player, 1); return; }
            if (Pressed(KeySet3.Value)) { SetSwitcher.TrySwitch(player, 2); return; }
            // The modulo wraps the cycle. For example, active set 2 (the third) gives (2 + 1) % 3
            // = 0, back to set 1.
            if (Pressed(KeyNextSet.Value)) { SetSwitcher.TrySwitch(player, (GearholdState.ActiveSet(player) + 1) % 3); return; }
            // KeyFor can return null for a slot with no rebind entry, and such slots are skipped.
            foreach (var slot in HotkeySlots) { var key = KeyFor(slot); if (key is not null && Pressed(key.Value)) { UseSlot(player, slot); return; } }
        }

        /// <summary>The rebind config entry of a slot, or null if the slot has no rebinding.</summary>
        internal static ConfigEntry<KeyboardShortcut> KeyFor(GearSlot slot)
        {
            // Relies on Quick1..Quick8 being consecutive enum values. For example, Quick5 - Quick1
            // = 4 selects KeyQuickslots[4], which is config Quickslot5.
            if (slot >= GearSlot.Quick1 && slot <= GearSlot.Quick8) return KeyQuickslots[(int)slot - (int)GearSlot.Quick1];
            // Food2 maps to index 1 in the same way, and Mead slots are offset from Mead1.
            if (Topology.IsFoodSlot(slot)) return KeyFood[(int)slot - (int)GearSlot.Food1];
            if (Topology.IsMeadSlot(slot)) return KeyMead[(int)slot - (int)GearSlot.Mead1];
            // Any other slot, such as weapon, ammo or armour cells, has no hotkey entry.
            return null;
        }

        /// <summary>Name of a slot's hotkey, "" if unbound.</summary>
        internal static string KeyLabel(GearSlot slot) => KeyFor(slot) is { } key ? FormatKey(key.Value) : "";

        /// <summary>Uses the item of a Gearhold quickslot.</summary>
        internal static void UseQuickslot(Player player, int index) => UseSlot(player, Topology.QuickSlot(index));

        /// <summary>Uses the item of a slot like the vanilla hotbar. It is handed to a looked-at target only with QuickslotsUseOnTarget.</summary>
        internal static void UseSlot(Player player, GearSlot slot)
        {
            // An empty slot, or a player who is dead, in a cutscene or teleporting, makes the call
            // a silent no-op.
            var item = Equipment.ItemIn(player, slot);
            if (item is null || player.IsDead() || player.InCutscene() || player.IsTeleporting()) return;
            // No inventory is passed, and the third argument is true whenever the option is off.
            // That is the mode the summary describes as never handing the item to a target.
            player.UseItem(null, item, !QuickslotsUseOnTarget.Value);
        }

        /// <summary>Name of an ammo slot's hotkey, "" if unbound.</summary>
        internal static string AmmoKeyLabel(int ammoSlot) => FormatKey(KeyAmmo[ammoSlot].Value);

        /// <summary>
        /// An unbound shortcut gives "". Otherwise the modifiers are prefixed in their stored
        /// order. For example, Alt+1 becomes "Alt+" from LeftAlt plus "1" from Alpha1.
        /// </summary>
        internal static string FormatKey(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None) return "";
            var prefix = "";
            foreach (var modifier in shortcut.Modifiers) prefix += KeyName(modifier) + "+";
            return prefix + KeyName(shortcut.MainKey);
        }

        /// <summary>
        /// Shortens Unity KeyCode names for the HUD. For example, Alpha7 gives "7" and Keypad3
        /// gives "Num3". Mouse3 and Mouse4 are shown as M4 and M5 because Unity counts mouse
        /// buttons from zero.
        /// </summary>
        static string KeyName(KeyCode key) => key switch
        {
            >= KeyCode.Alpha0 and <= KeyCode.Alpha9 => ((int)key - (int)KeyCode.Alpha0).ToString(),
            >= KeyCode.Keypad0 and <= KeyCode.Keypad9 => "Num" + ((int)key - (int)KeyCode.Keypad0),
            KeyCode.LeftAlt or KeyCode.RightAlt => "Alt", KeyCode.LeftShift or KeyCode.RightShift => "Shift", KeyCode.LeftControl or KeyCode.RightControl => "Ctrl",
            KeyCode.LeftBracket => "[", KeyCode.RightBracket => "]", KeyCode.Semicolon => ";", KeyCode.Quote => "'", KeyCode.Comma => ",", KeyCode.Period => ".", KeyCode.Slash => "/", KeyCode.Backslash => "\\", KeyCode.Minus => "-", KeyCode.Equals => "=", KeyCode.BackQuote => "`",
            KeyCode.KeypadPlus => "Num+", KeyCode.KeypadMinus => "Num-", KeyCode.KeypadMultiply => "Num*", KeyCode.KeypadDivide => "Num/",
            KeyCode.Mouse3 => "M4", KeyCode.Mouse4 => "M5",
            _ => key.ToString(), // Z, H, F8, Joystick...
        };

        /// <summary>Is one of my hotkeys with this main key and at least one modifier held with all its modifiers?</summary>
        internal static bool ModifiedHotkeyHeld(KeyCode mainKey)
        {
            // Walks every configured hotkey, including ammo, set and swap keys, not only
            // quickslots.
            foreach (var entry in AllHotkeys())
            {
                var shortcut = entry.Value;
                // Entries bound to another main key are skipped.
                if (shortcut.MainKey != mainKey) continue;
                var held = false; var all = true;
                // held only records that the shortcut has at least one modifier, so a plain
                // shortcut such as Z can never match. all stays true only if every modifier is
                // currently down. For example, with Alt+1 and Alt held, both are true.
                foreach (var modifier in shortcut.Modifiers) { held = true; all &= ZInput.GetKey(modifier, false); }
                if (held && all) return true;
            }
            return false;
        }

        /// <summary>
        /// Lists every keyboard entry of the plugin: 8 quickslot, 3 ammo, 3 food and 3 mead
        /// entries, then the set and swap keys.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<ConfigEntry<KeyboardShortcut>> AllHotkeys()
        {
            foreach (var entry in KeyQuickslots) yield return entry;
            foreach (var entry in KeyAmmo) yield return entry;
            foreach (var entry in KeyFood) yield return entry;
            foreach (var entry in KeyMead) yield return entry;
            yield return KeySet1; yield return KeySet2; yield return KeySet3; yield return KeyNextSet; yield return Weapon2SwapKey;
        }

        /// <summary>
        /// Runs every frame, also in menus and before the player is ready, so the panel and HUD
        /// must handle those states themselves.
        /// </summary>
        void LateUpdate()
        {
            GearholdPanel.Tick();
            GearholdHud.Tick();
        }

        /// <summary>Pauses the hotkeys when no input belongs to the game: menus, text fields, console, chat, map, store, inventory, build menu.</summary>
        static bool InputBlocked()
        {
            // Calls the game's private Player.TakeInput through the cached delegate. Without a
            // local player, the hotkeys count as blocked.
            var player = Player.m_localPlayer;
            if (player == null || !s_takeInput(player)) return true;
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            // Any open overlay from this list, including the inventory, pauses the hotkeys.
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible() || InventoryGui.IsVisible() || Hud.IsPieceSelectionVisible()) return true;
            return TextFieldFocused();
        }

        static bool TextFieldFocused()
        {
            // EventSystem.current can be null, for example before any UI exists, and then no field
            // can be focused.
            var selected = UnityEngine.EventSystems.EventSystem.current != null ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject : null;
            if (selected == null) return false;
            // Both TextMeshPro and legacy uGUI input fields are checked, because either kind can
            // hold focus.
            var tmp = selected.GetComponent<TMPro.TMP_InputField>();
            if (tmp != null && tmp.isFocused) return true;
            var ugui = selected.GetComponent<UnityEngine.UI.InputField>();
            return ugui != null && ugui.isFocused;
        }

        /// <summary>Key down with all configured modifiers held. Empty shortcut = unbound.</summary>
        static bool Pressed(KeyboardShortcut shortcut)
        {
            // GetKeyDown is true only on the frame the main key goes down, so holding a key fires
            // once. Unbound shortcuts are rejected first.
            if (shortcut.MainKey == KeyCode.None || !ZInput.GetKeyDown(shortcut.MainKey, false)) return false;
            // Modifiers only need to be held. Extra held keys are not checked, so a plain shortcut
            // still fires while Alt is down.
            foreach (var modifier in shortcut.Modifiers)
                if (!ZInput.GetKey(modifier, false)) return false;
            return true;
        }

        /// <summary>
        /// The null-conditional covers an Awake that stopped before the Harmony instance was
        /// created.
        /// </summary>
        void OnDestroy() => _harmony?.UnpatchSelf();

        // delegate form of TakeInput so blocked states do not allocate a reflection MethodInfo.Invoke every frame
        static readonly Func<Player, bool> s_takeInput = AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
    }
}
