/*
 * Builds and runs a gear panel beside the game's inventory screen. It copies the game's own UI
 * pieces (inventory cells, crafting tab buttons, tooltip prefab, recipe scrollbar, crafting
 * backgrounds) so the panel matches the game's look. Tick is the entry point: it builds the panel
 * once for each InventoryGui instance and decides whether it shows. Layout then places and scales
 * it in the gap between the player grid and the crafting window, and Refresh redraws every cell
 * from the player's state. Click and hover handlers are bound to each Slot record and move items
 * through Equipment and Topology. Any exception during building or updating sets s_failed, which
 * turns the panel off for the rest of the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BraneNo.Core;
using BraneNo.Patches;

namespace BraneNo.UI
{
    /// Gearhold panel next to the inventory: armour and utility on the left, shield, ammo and trinkets
    /// on the right, food, mead and quickslots in compact rows underneath.
    internal static class GearholdPanel
    {
        /// <summary>
        /// Panel size in design units. Layout scales the whole root by min(availableWidth / 460,
        /// availableHeight / allocatedHeight), clamped to 0.45..1.
        /// </summary>
        private const float DesignWidth = 460f;
        private const float DesignHeight = 1054f;
        /// <summary>
        /// Gear rows sit at SlotTop + index * SlotStep, measured down from the panel top: row 0 is
        /// at 178, row 6 at 178 + 6 * 88 = 706.
        /// </summary>
        private const float SlotTop = 178f;
        private const float SlotStep = 88f;
        /// <summary>
        /// Root height used while a container window overlaps the panel area. Only the title and
        /// set tabs remain then, because Layout hides the body.
        /// </summary>
        private const float CompactHeight = 140f;
        /// <summary>
        /// Cell edge lengths in design units. AddSlot scales each cloned inventory cell to this
        /// size whatever the prefab's own size is.
        /// </summary>
        private const float SlotSize = 64f;
        private const float QuickSize = 46f;

        /// <summary>
        /// One panel cell with its cloned inventory element and optional caption and key-button
        /// label. KeyEntry is set only for ammo and the holster; Refresh resolves every other key
        /// with Plugin.KeyFor(Kind). Refresh stores the occupying item in Item, and the click and
        /// hover handlers read it from there.
        /// </summary>
        private sealed class Slot
        {
            public GearSlot Kind;
            public InventoryElement Element;
            public TMP_Text Binding;
            public TMP_Text KeyButton;
            public BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> KeyEntry;
            public TMP_Text Caption;
            public ItemDrop.ItemData Item;
            public string Label;
        }

        /// <summary>
        /// The InventoryGui the panel was built for. When Tick sees a different instance, it
        /// rebuilds the panel under that instance.
        /// </summary>
        private static InventoryGui s_gui;
        /// <summary>
        /// Filled in creation order by AddSlot and cleared at the start of Build, so a rebuild
        /// never keeps cells from the previous GUI.
        /// </summary>
        private static readonly List<Slot> s_slots = new List<Slot>();
        private static readonly Button[] s_tabs = new Button[3];
        private static GameObject s_holsterTitle;
        private static GameObject s_holsterKey;
        private static RectTransform s_root;
        private static RectTransform s_body;
        private static TMP_Text s_stats;
        private static TMP_Text s_footer;
        /// <summary>
        /// Shared scratch buffer for GetWorldCorners. Layout and Overlaps both overwrite it, so
        /// each caller reads the corners right after filling them.
        /// </summary>
        private static readonly Vector3[] s_corners = new Vector3[4];
        /// <summary>
        /// Once true, Tick returns at once, so a panel that failed to build or refresh stays off
        /// without logging the error again.
        /// </summary>
        private static bool s_failed;
        /// <summary>
        /// Unscaled time at which Refresh may next rebuild the character sheet and footer text.
        /// </summary>
        private static float s_nextSheet;
        private static Sprite s_coinIcon;

        internal static void Tick()
        {
            // These two ticks run before the InventoryGui null check, so the skin menu and bar
            // editor are updated even when no inventory screen exists.
            SkinMenu.Tick();
            QuickslotBarEditor.Tick();
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            if (gui == null || s_failed) { return; }

            // Rebuilds when the GUI instance changes or the root object is gone. A partly built
            // root is destroyed on failure, so no half-made panel stays on screen.
            if (s_gui != gui || s_root == null)
            {
                try { Build(gui); }
                catch (Exception e)
                {
                    s_failed = true;
                    if (s_root != null) { UnityEngine.Object.Destroy(s_root.gameObject); s_root = null; }
                    Plugin.Log.LogError("Gearhold panel could not be built, panel disabled: " + e);
                    return;
                }
            }

            // The panel shows only when all of these hold: the config toggle is on, the inventory
            // is visible, a local player exists, Gearhold state is ready, and the bar editor is
            // closed. Active state is written only when it differs.
            bool show = Plugin.ShowPanel.Value && InventoryGui.IsVisible() && player != null && GearholdState.IsReady(player) && !QuickslotBarEditor.IsOpen;
            if (s_root.gameObject.activeSelf != show) { s_root.gameObject.SetActive(show); }
            if (!show) { return; }

            try
            {
                // Layout runs before Refresh so cells are drawn at the current scale. Both run
                // only while the panel is shown.
                Layout(gui);
                Refresh(player);
            }
            catch (Exception e)
            {
                s_failed = true;
                s_root.gameObject.SetActive(false);
                Plugin.Log.LogError("Gearhold panel failed, panel disabled until restart: " + e);
            }
        }

        /// <summary>
        /// Creates the whole panel under the player grid's parent. The root ends inactive and Tick
        /// decides its visibility. Each cell, button and tooltip is cloned from a live GUI object,
        /// so the panel picks up the game's current styling.
        /// </summary>
        private static void Build(InventoryGui gui)
        {
            s_gui = gui;
            s_slots.Clear();
            RectTransform parent = (RectTransform)gui.m_player.parent;
            s_root = UiKit.Rect("BraneNoPanel", parent);
            s_root.anchorMin = s_root.anchorMax = new Vector2(0.5f, 0.5f);
            // Top-centre pivot: the localPosition set in Layout places the panel's top edge and
            // horizontal middle.
            s_root.pivot = new Vector2(0.5f, 1f);
            s_root.sizeDelta = new Vector2(DesignWidth, DesignHeight);

            // The Gearhold layer keeps its own opaque backing and darkens the neighbouring window.
            Image darken = UiKit.Named(gui.m_crafting, "Darken");
            // The darken layer is added only when the crafting window has an image named "Darken".
            if (darken != null) { UiKit.Fill(s_root, "Darken", darken, 40f); }
            // Background source order: the crafting window's "Bkg" image, then
            // UiKit.FindBackground. When neither is found, the board gets the plain fallback
            // colour.
            Image source = UiKit.Named(gui.m_crafting, "Bkg") ?? UiKit.FindBackground(gui.m_crafting);
            Image background = UiKit.Fill(s_root, "Board", source, 0f);
            // The board catches raycasts, so clicks on empty panel space do not reach whatever
            // lies behind it.
            background.raycastTarget = true;
            if (source == null) { background.color = UiKit.PanelFallback; }
            Plugin.Log.LogInfo("Gearhold panel background: " + (source != null ? source.name + " / " + source.sprite.name : "none found, plain fallback"));
            Image divider = UiKit.Named(gui.m_crafting, "BraidLineHorisontalMedium");
            Image textBackground = UiKit.Named(gui.m_crafting, "Decription");
            TMP_Text title = gui.m_craftingStationName;
            // Body text uses the recipe description's font when there is one, otherwise the
            // title's font.
            TMP_Text font = gui.m_recipeDecription != null ? gui.m_recipeDecription : title;

            UiKit.Place(UiKit.Text(s_root, title, "ELLENOR'S GEARHOLD", 34f, UiKit.Gold, TextAlignmentOptions.Center).rectTransform, DesignWidth / 2f, 34f, 420f, 44f);
            UiKit.Place(UiKit.Text(s_root, font, "INVENTORY · LOADOUTS · QUICKSLOTS", 14f, UiKit.Dim, TextAlignmentOptions.Center).rectTransform, DesignWidth / 2f, 64f, 420f, 20f);

            // Three set tabs at x = 90, 230 and 370 (90 + i * 140). Each one calls
            // SetSwitcher.TrySwitch with its zero-based index.
            for (int i = 0; i < 3; i++)
            {
                // Copied into a local so each listener keeps its own value. Capturing i directly
                // would give all three lambdas the final value 3.
                int index = i;
                // Clone the vanilla tab button.
                Button button = UnityEngine.Object.Instantiate(gui.m_tabCraft.gameObject, s_root).GetComponent<Button>();
                button.gameObject.name = "SetTab" + (i + 1);
                button.gameObject.SetActive(true);
                // Replacing the event drops the crafting-tab listeners that came with the clone.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(() => { SetSwitcher.TrySwitch(Player.m_localPlayer, index); });

                TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
                if (label != null) { label.text = "SET " + (i + 1); }
                UiKit.Place((RectTransform)button.transform, 90f + i * 140f, 102f, 128f, 34f);
                s_tabs[i] = button;
            }

            // The body stretches over the whole root and holds everything below the tabs. Layout
            // hides it while a container overlaps, leaving only the header.
            s_body = UiKit.Rect("Body", s_root);
            s_body.anchorMin = new Vector2(0f, 0f);
            s_body.anchorMax = new Vector2(1f, 1f);
            s_body.offsetMin = s_body.offsetMax = Vector2.zero;
            UiKit.Divider(s_body, divider, 230f, 132f, 420f);

            // Left column: armour and utility. Right column: shield, ammo and trinkets.
            Func<int, float> row = index => SlotTop + index * SlotStep;
            AddSlot(gui, GearSlot.Helmet, "Head", 58f, row(0), SlotSize);
            AddSlot(gui, GearSlot.Chest, "Chest", 58f, row(1), SlotSize);
            AddSlot(gui, GearSlot.Legs, "Legs", 58f, row(2), SlotSize);
            AddSlot(gui, GearSlot.Shoulder, "Cape", 58f, row(3), SlotSize);
            AddSlot(gui, GearSlot.Utility, "Utility 1", 58f, row(4), SlotSize);
            AddSlot(gui, GearSlot.Utility2, "Utility 2", 58f, row(5), SlotSize);
            AddSlot(gui, GearSlot.Utility3, "Utility 3", 58f, row(6), SlotSize);
            AddSlot(gui, GearSlot.Shield, "Shield", 402f, row(0), SlotSize);
            AddSlot(gui, GearSlot.Trinket, "Trinket 1", 402f, row(4), SlotSize);
            AddSlot(gui, GearSlot.Trinket2, "Trinket 2", 402f, row(5), SlotSize);
            AddSlot(gui, GearSlot.Trinket3, "Trinket 3", 402f, row(6), SlotSize);
            // Coin cell in the top-right corner at (416, 46), size 52, with no caption.
            AddSlot(gui, GearSlot.Coins, null, 416f, QuickSize, 52f);
            // Ammo cells fill right-column rows 1 to 3 (y = 266, 354, 442). Each key button sits
            // 45 units lower, where the caption would be, and is bound to Plugin.KeyAmmo[i].
            for (int i = 0; i < 3; i++)
            {
                // Ammo cells get a key button instead of a caption.
                Slot ammo = AddSlot(gui, Topology.AmmoSlot(i), "Ammo " + (i + 1), 402f, row(1 + i), SlotSize);
                // AddSlot already created a caption, so it is destroyed here and set to null;
                // Refresh then skips the caption for this cell.
                UnityEngine.Object.Destroy(ammo.Caption.gameObject); ammo.Caption = null; ammo.KeyEntry = Plugin.KeyAmmo[i];
                ammo.KeyButton = AddKeyButton(gui, ammo.KeyEntry, ammo.Label, 402f, row(1 + i) + 32f + 13f, 58f, 22f);
            }

            // Framed character sheet between the two columns.
            float sheetTop = 146f, sheetBottom = row(6) + 42f;
            if (textBackground != null)
            {
                RectTransform sheetBox = UiKit.Rect("SheetBox", s_body);
                UiKit.Place(sheetBox, 230f, (sheetTop + sheetBottom) / 2f, 248f, sheetBottom - sheetTop);
                Image box = sheetBox.gameObject.AddComponent<Image>();
                UiKit.CopyLook(box, textBackground, Color.clear);
                box.raycastTarget = false;
            }
            UiKit.Place(UiKit.Text(s_body, title, "YOUR VIKING", 22f, UiKit.Gold, TextAlignmentOptions.Center).rectTransform, 230f, 160f, 230f, 28f);
            // The sheet text scrolls inside a mask.
            s_stats = BuildScrollingSheet(gui, font, 230f, 180f, 232f, sheetBottom - 8f);

            // Food and mead rows below the character sheet.
            float footerTop = sheetBottom + 30f;
            UiKit.Divider(s_body, divider, 230f, footerTop, 420f);
            float footerRow = footerTop + 18f;
            float footerSlots = footerTop + 56f;
            float footerKeys = footerTop + 94f;
            float leftFood = 120f, rightFood = 340f;
            UiKit.Place(UiKit.Text(s_body, title, "FOOD", 16f, UiKit.Gold, TextAlignmentOptions.Center).rectTransform, leftFood, footerRow, 160f, 22f);
            UiKit.Place(UiKit.Text(s_body, title, "MEAD", 16f, UiKit.Gold, TextAlignmentOptions.Center).rectTransform, rightFood, footerRow, 160f, 22f);
            for (int i = 0; i < 3; i++)
            {
                // Three cells 52 units apart around each heading: food at x = 68, 120, 172 and
                // mead at 288, 340, 392. GearSlot.Food1 + i and Mead1 + i take the three
                // consecutive enum values starting there.
                Slot food = AddSlot(gui, GearSlot.Food1 + i, null, leftFood + (i - 1) * 52f, footerSlots, QuickSize);
                food.Label = "Food " + (i + 1);
                food.KeyButton = AddKeyButton(gui, food.Kind, food.Label, leftFood + (i - 1) * 52f, footerKeys);
            }
            for (int i = 0; i < 3; i++)
            {
                Slot mead = AddSlot(gui, GearSlot.Mead1 + i, null, rightFood + (i - 1) * 52f, footerSlots, QuickSize);
                mead.Label = "Mead " + (i + 1);
                mead.KeyButton = AddKeyButton(gui, mead.Kind, mead.Label, rightFood + (i - 1) * 52f, footerKeys);
            }

            // Weapon 2 between food and mead.
            float weaponX = 230f;
            TMP_Text holsterTitle = UiKit.Text(s_body, title, "WEAPON 2", 13f, UiKit.Gold, TextAlignmentOptions.Center);
            UiKit.Place(holsterTitle.rectTransform, weaponX, footerRow, 66f, 22f);
            s_holsterTitle = holsterTitle.gameObject;
            Slot holster = AddSlot(gui, GearSlot.Holster, null, weaponX, footerSlots, QuickSize);
            // The holster key comes from Plugin.Weapon2SwapKey, not from KeyFor.
            holster.Label = "Weapon 2"; holster.KeyEntry = Plugin.Weapon2SwapKey;
            holster.KeyButton = AddKeyButton(gui, holster.KeyEntry, holster.Label, weaponX, footerKeys, 48f, 24f);
            // The button object that holds the holster key label. Refresh shows or hides it,
            // together with the "WEAPON 2" heading, as the holster slot is enabled or disabled.
            s_holsterKey = holster.KeyButton.GetComponentInParent<Button>()?.gameObject;

            // qsTop = 778 + 124 = 902, giving cells at 960 and keys at 998. Eight cells at x = 230
            // + (i - 3.5) * 52 run from 48 to 412, centred on 230.
            float qsTop = footerTop + 124f;
            UiKit.Divider(s_body, divider, 230f, qsTop, 420f);
            UiKit.Place(UiKit.Text(s_body, title, "QUICKSLOTS · ACTIVE SET", 16f, UiKit.Gold, TextAlignmentOptions.Left).rectTransform, 230f, qsTop + 18f, 410f, 22f);
            for (int i = 0; i < 8; i++)
            {
                float x = 230f + (i - 3.5f) * 52f;
                Slot quick = AddSlot(gui, Topology.QuickSlot(i), null, x, qsTop + 58f, QuickSize);
                quick.Label = "Quickslot " + (i + 1);
                quick.KeyButton = AddKeyButton(gui, quick.Kind, quick.Label, x, qsTop + 96f);
            }

            // The status line at y = 1026; Refresh fills in its text.
            s_footer = UiKit.Text(s_body, font, "", 12f, UiKit.Dim, TextAlignmentOptions.Center);
            UiKit.Place(s_footer.rectTransform, 230f, qsTop + 124f, 370f, 18f);
            // Gear button at the bottom-right that opens the quickslot bar editor. While the
            // editor is open, Tick hides the panel.
            Button settings = UiKit.IconButton(s_body, "Settings", UiKit.GearIcon, 434f, qsTop + 122f, 24f,
                QuickslotBarEditor.Open);
            AddTooltip(gui, settings.gameObject, "HUD bars", "Move, resize and turn the quickslot, food and mead bars on your screen.");
            AddTransmogButton(gui);
            s_root.gameObject.SetActive(false);
        }

        /// Builds a masked, vertically scrolling text sheet that reuses the recipe list's scrollbar.
        private static TMP_Text BuildScrollingSheet(InventoryGui gui, TMP_Text font, float x, float top, float width, float bottom)
        {
            // The view is centred between top and bottom. RectMask2D clips the text to it, so long
            // sheets scroll instead of spilling out.
            RectTransform view = UiKit.Rect("SheetView", s_body);
            UiKit.Place(view, x, (top + bottom) / 2f, width, bottom - top);
            view.gameObject.AddComponent<RectMask2D>();
            Image viewBackground = view.gameObject.AddComponent<Image>();
            // A fully transparent Graphic is culled for raycasts; this invisible Image keeps wheel input.
            viewBackground.color = new Color(0f, 0f, 0f, 0.001f);
            TMP_Text text = UiKit.Text(view, font, "", 13.5f, UiKit.Parchment, TextAlignmentOptions.TopLeft);
            // No wrapping, so each line of the sheet stays on one row and overflows to the right
            // inside the mask.
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.lineSpacing = -8f;
            RectTransform textRect = text.rectTransform;
            // The text is anchored across the top of the view with a top pivot, so its height
            // grows downward from the view's top edge.
            textRect.anchorMin = new Vector2(0f, 1f);
            textRect.anchorMax = new Vector2(1f, 1f);
            textRect.pivot = new Vector2(0.5f, 1f);
            textRect.anchoredPosition = Vector2.zero;
            // Leave room for the scrollbar.
            textRect.sizeDelta = new Vector2(-14f, 0f);
            // The fitter makes the text rect as tall as its contents. That makes the content
            // taller than the view when the sheet is long, which is what the ScrollRect scrolls.
            text.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            ScrollRect scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = view;
            scroll.content = textRect;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement without inertia: the content stops exactly at its ends. Each wheel
            // step moves 25 units.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            scroll.scrollSensitivity = 25f;
            // Without the recipe list scrollbar, the sheet still scrolls with the wheel but shows
            // no bar.
            if (gui.m_recipeListScroll != null)
            {
                Scrollbar bar = UnityEngine.Object.Instantiate(gui.m_recipeListScroll.gameObject, s_body).GetComponent<Scrollbar>();
                // A new event drops listeners cloned from the recipe list. The bar is 10 wide and
                // centred 5 in from the view's right edge, inside the 14-unit gap kept beside the
                // text.
                bar.onValueChanged = new Scrollbar.ScrollEvent();
                UiKit.Place((RectTransform)bar.transform, x + width / 2f - 5f, (top + bottom) / 2f, 10f, bottom - top);
                bar.direction = Scrollbar.Direction.BottomToTop;
                scroll.verticalScrollbar = bar;
                scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            }
            return text;
        }

        /// <summary>
        /// Adds a cloned tab button near the top-left, centred at (46, 48), whose text labels are
        /// replaced by a gold icon. Clicking opens the skin menu on the helmet piece, but only
        /// while nothing is being dragged.
        /// </summary>
        private static void AddTransmogButton(InventoryGui gui)
        {
            Button button = UnityEngine.Object.Instantiate(gui.m_tabCraft.gameObject, s_body).GetComponent<Button>();
            button.gameObject.name = "TransmogButton";
            button.gameObject.SetActive(true);
            button.interactable = true;
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() =>
            {
                Player player = Player.m_localPlayer;
                if (player != null && Access.DragItem.Invoke(s_gui) == null) { SkinMenu.OpenForPiece(player, Transmog.Piece.Helmet); }
            });
            UiKit.Place((RectTransform)button.transform, QuickSize, 48f, 60f, 50f);
            // Every cloned text label is hidden so only the icon shows.
            foreach (TMP_Text label in button.GetComponentsInChildren<TMP_Text>(true)) { label.gameObject.SetActive(false); }
            RectTransform iconRect = UiKit.Rect("Icon", button.transform);
            iconRect.anchorMin = Vector2.zero; iconRect.anchorMax = Vector2.one;
            iconRect.offsetMin = new Vector2(8f, 6f); iconRect.offsetMax = new Vector2(-8f, -6f);
            Image icon = iconRect.gameObject.AddComponent<Image>();
            icon.sprite = UiKit.TransmogIcon; icon.preserveAspect = true;
            icon.color = UiKit.Gold; icon.raycastTarget = false;
            AddTooltip(gui, button.gameObject, "Looks & colors", "Change how your armour and shield look and dye them.\n(Also: right-click an armour slot.)");
        }

        /// <summary>
        /// Borrows the tooltip prefab from the inventory cell prefab. If none can be found, the
        /// target simply gets no tooltip. A UITooltip already on the target is reused, not
        /// duplicated.
        /// </summary>
        private static void AddTooltip(InventoryGui gui, GameObject target, string topic, string text)
        {
            GameObject prefab = gui.m_playerGrid.m_elementPrefab.GetComponent<InventoryElement>()?.m_tooltip?.m_tooltipPrefab;
            if (prefab == null) { return; }
            UITooltip tooltip = target.GetComponent<UITooltip>() ?? target.AddComponent<UITooltip>();
            tooltip.m_tooltipPrefab = prefab; tooltip.m_topic = topic; tooltip.m_text = text;
        }

        /// <summary>
        /// Key button for a gear slot: the config entry comes from Plugin.KeyFor(slot) and the size
        /// is fixed at 48 x 24.
        /// </summary>
        private static TMP_Text AddKeyButton(InventoryGui gui, GearSlot slot, string name, float x, float y)
        {
            return AddKeyButton(gui, Plugin.KeyFor(slot), name, x, y, 48f, 24f);
        }

        /// <summary>
        /// Clones a tab button whose click starts KeyRebinder for the given entry. It returns the
        /// button's label, which Refresh overwrites with the current binding. It can return null
        /// when the clone has no TMP_Text, and Refresh skips null key buttons.
        /// </summary>
        private static TMP_Text AddKeyButton(InventoryGui gui, BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> key, string name, float x, float y, float width, float height)
        {
            Button button = UnityEngine.Object.Instantiate(gui.m_tabCraft.gameObject, s_body).GetComponent<Button>();
            button.gameObject.name = "Key" + name;
            button.gameObject.SetActive(true);
            button.interactable = true;
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => KeyRebinder.Begin(key));
            UiKit.Place((RectTransform)button.transform, x, y, width, height);
            TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                // Vanilla tab labels autosize. Keeping our explicit key size preserves alignment.
                label.enableAutoSizing = false;
                label.fontSize = 13f;
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.overflowMode = TextOverflowModes.Overflow;
            }

            UITooltip tooltip = button.GetComponent<UITooltip>();
            if (tooltip == null)
            {
                GameObject prefab = gui.m_playerGrid.m_elementPrefab.GetComponent<InventoryElement>()?.m_tooltip?.m_tooltipPrefab;
                // Without a tooltip prefab, the button works but has no hint text.
                if (prefab == null) { return label; }
                tooltip = button.gameObject.AddComponent<UITooltip>();
                tooltip.m_tooltipPrefab = prefab;
            }
            tooltip.m_topic = name;
            tooltip.m_text = "Click, then press the new key (Shift / Ctrl / Alt allowed).\nEsc cancels · Delete clears.";
            return label;
        }

        /// <summary>
        /// Clones one inventory cell onto the body. x and y are measured from the body's top-left
        /// corner with y pointing down, hence -y. Scale is size divided by the prefab width: a
        /// 70-wide prefab at size 46 gets scale 46 / 70 ≈ 0.66. A prefab whose width is 1 or less
        /// is treated as already being size wide, so its scale is 1.
        /// </summary>
        private static Slot AddSlot(InventoryGui gui, GearSlot kind, string label, float x, float y, float size = SlotSize)
        {
            GameObject instance = UnityEngine.Object.Instantiate(gui.m_playerGrid.m_elementPrefab, s_body);
            instance.name = "Slot" + kind;
            RectTransform rect = (RectTransform)instance.transform;
            Vector2 original = rect.sizeDelta.x > 1f ? rect.sizeDelta : new Vector2(size, size);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.localScale = Vector3.one * (size / original.x);
            Slot slot = new Slot { Kind = kind, Element = instance.GetComponent<InventoryElement>(), Label = label };
            UIInputHandler input = instance.GetComponentInChildren<UIInputHandler>();
            if (input != null)
            {
                // The handlers capture this Slot object, so they always see the Item that the
                // latest Refresh stored in it.
                input.m_onLeftClick = _ => OnLeftClick(slot);
                input.m_onRightDown = _ => OnRightClick(slot);
                input.m_onPointerEnter = _ => OnHover(slot);
            }
            // Hide the vanilla binding text; Gearhold slots show captions instead.
            slot.Binding = instance.transform.Find("binding")?.GetComponent<TMP_Text>();
            if (slot.Binding != null) { slot.Binding.enabled = false; }
            if (label != null)
            {
                // Caption below the cell.
                TMP_Text text = UiKit.Text(s_body, gui.m_recipeDecription, label, 13f, UiKit.Dim, TextAlignmentOptions.Center);
                // The caption's centre sits 11 units below the cell's bottom edge: y + 43 for a
                // 64-unit cell.
                UiKit.Place(text.rectTransform, x, y + size / 2f + 11f, 110f, 18f);
                slot.Caption = text;
            }
            s_slots.Add(slot);
            return slot;
        }

        /// <summary>
        /// Fits the panel between the right edge of the player grid (world corner 2) and either the
        /// crafting window's left edge (corner 0) or 20 units from the parent's right side. Its top
        /// aligns with the player grid's top (corner 1). Example: an available width of 400 and
        /// height of 900 give min(400 / 460, 900 / 1054) ≈ 0.854.
        /// </summary>
        private static void Layout(InventoryGui gui)
        {
            RectTransform parent = (RectTransform)s_root.parent;
            gui.m_player.GetWorldCorners(s_corners);
            float left = parent.InverseTransformPoint(s_corners[2]).x;
            float top = parent.InverseTransformPoint(s_corners[1]).y;
            // Without a visible crafting window the panel may reach the right screen edge.
            float right = parent.rect.xMax - 20f;
            if (gui.m_crafting != null && gui.m_crafting.gameObject.activeInHierarchy)
            {
                gui.m_crafting.GetWorldCorners(s_corners);
                right = parent.InverseTransformPoint(s_corners[0]).x;
            }
            // 24 units are taken off the gap width as margin, and the height stops 70 units above
            // the parent's bottom edge.
            float width = right - left - 24f;
            float height = top - (parent.rect.yMin + 70f);
            // The overlap test uses the full design height even while the panel is compact, so the
            // choice depends only on where the container sits.
            bool containerOpen = gui.IsContainerOpen() && Overlaps(gui.m_container, parent, left, right, top, DesignHeight);
            float allocatedHeight = containerOpen ? CompactHeight : DesignHeight;
            float scale = Mathf.Clamp(Mathf.Min(width / DesignWidth, height / allocatedHeight), 0.45f, 1f);
            s_body.gameObject.SetActive(!containerOpen);
            s_root.sizeDelta = new Vector2(DesignWidth, allocatedHeight);
            s_root.localScale = Vector3.one * scale;
            s_root.localPosition = new Vector3((left + right) / 2f, top, 0f);
        }

        /// <summary>
        /// Axis-aligned rectangle test in the parent's space, using the other rect's bottom-left
        /// and top-right corners. The region spans x from left to right and y from top - height to
        /// top. An inactive or null rect never overlaps.
        /// </summary>
        private static bool Overlaps(RectTransform other, RectTransform parent, float left, float right, float top, float height)
        {
            if (other == null || !other.gameObject.activeInHierarchy) { return false; }
            other.GetWorldCorners(s_corners);
            Vector3 min = parent.InverseTransformPoint(s_corners[0]);
            Vector3 max = parent.InverseTransformPoint(s_corners[2]);
            return max.x > left && min.x < right && max.y > top - height && min.y < top;
        }

        /// <summary>
        /// Brings every visible element up to date with the player's state: tab states, cell
        /// visibility and contents, key labels, and the throttled character sheet and footer. Each
        /// visibility change is written only when it differs from the current state.
        /// </summary>
        private static void Refresh(Player player)
        {
            int active = GearholdState.ActiveSet(player);
            // The tab for the active set is made non-interactable, which marks the current set and
            // keeps it from being switched to again.
            for (int i = 0; i < s_tabs.Length; i++) { s_tabs[i].interactable = i != active; }
            // The item the game is dragging now, if any. Draw uses it for drop highlights and
            // greying.
            ItemDrop.ItemData drag = Access.DragItem.Invoke(s_gui);

            foreach (Slot slot in s_slots)
            {
                bool enabled = Topology.IsEnabled(slot.Kind);
                if (slot.Kind == GearSlot.Holster)
                {
                    if (s_holsterTitle != null && s_holsterTitle.activeSelf != enabled) { s_holsterTitle.SetActive(enabled); }
                    if (s_holsterKey != null && s_holsterKey.activeSelf != enabled) { s_holsterKey.SetActive(enabled); }
                }
                // Visibility is written only when it changes; a disabled slot hides its key button
                // and is skipped for the rest of the loop.
                if (slot.Element.gameObject.activeSelf != enabled)
                {
                    // Captions follow the slot's visibility.
                    slot.Element.gameObject.SetActive(enabled);
                    if (slot.Caption != null) { slot.Caption.gameObject.SetActive(enabled); }
                }
                if (!enabled)
                {
                    if (slot.KeyButton != null && slot.KeyButton.transform.parent.gameObject.activeSelf) { slot.KeyButton.transform.parent.gameObject.SetActive(false); }
                    continue;
                }
                // The item is looked up again on each Refresh, so the cell follows changes made
                // anywhere in the game.
                slot.Item = Equipment.ItemIn(player, slot.Kind);
                Draw(player, slot, drag);
                if (slot.KeyButton != null)
                {
                    // An explicit KeyEntry (ammo, holster) takes priority over the per-slot config
                    // key.
                    var key = slot.KeyEntry ?? Plugin.KeyFor(slot.Kind);
                    string binding = key == null ? "" : Plugin.FormatKey(key.Value);
                    // A holster with no binding shows the game's Hide key, dimmed. If localization
                    // returns the token unresolved (text still starting with "$"), "R" is shown
                    // instead.
                    if (binding.Length == 0 && slot.Kind == GearSlot.Holster)
                    {
                        string vanilla = Localization.instance.Localize("$KEY_Hide");
                        binding = "<color=#9a8c72>" + (vanilla.StartsWith("$") ? "R" : vanilla) + "</color>";
                    }
                    // "..." shows while the rebinder waits for this key, and "–" shows when the
                    // slot has no binding.
                    slot.KeyButton.text = KeyRebinder.IsWaitingFor(key) ? "<color=#ffc96e>...</color>" : (binding.Length > 0 ? binding : "–");
                    if (slot.KeyButton.transform.parent.gameObject.activeSelf != enabled) { slot.KeyButton.transform.parent.gameObject.SetActive(enabled); }
                }
            }

            // Rebuilt at most every 0.25 s of unscaled time, so the sheet keeps updating even
            // while game time is paused or slowed.
            if (Time.unscaledTime >= s_nextSheet)
            {
                s_nextSheet = Time.unscaledTime + 0.25f;
                s_stats.text = CharacterSheet.Build(player);
                // Counts records in the active set whose parsed entry reports a dormant reason. If
                // the set cannot be read, the count is 0 and the default hint is shown.
                int stranded = GearholdState.TryReadSet(player, active, out SetPackage sheetSet, out _) ? sheetSet.Records.Count(r => ItemRecords.Parse(r).DormantReason() != null) : 0;
                s_footer.text = stranded > 0
                    ? $"<color=#e0a040>{stranded} items of this set wait for their mod to return</color>"
                    : "Only the Gearhold slots change with the set · the inventory is shared";
            }
        }

        /// <summary>
        /// Fills one cloned inventory cell for the slot's item. Vanilla overlays that have no use
        /// here are turned off. The drop highlight lights only when the dragged item would be
        /// accepted by this slot.
        /// </summary>
        private static void Draw(Player player, Slot slot, ItemDrop.ItemData drag)
        {
            InventoryElement element = slot.Element;
            ItemDrop.ItemData item = slot.Item;
            if (element.m_selected != null) { element.m_selected.SetActive(false); }
            if (element.m_queued != null) { element.m_queued.enabled = item != null && player.IsEquipActionQueued(item); }
            if (element.m_noteleport != null) { element.m_noteleport.enabled = false; }
            if (element.m_food != null) { element.m_food.enabled = false; }
            if (element.m_dropFocus != null) { element.m_dropFocus.enabled = drag != null && Accepts(slot.Kind, drag); }

            // Small mark for slots with a changed look or dye.
            Transmog.Piece? look = Transmog.PieceFor(slot.Kind);
            string tag = null;
            if (look.HasValue)
            {
                // For armour pieces the badge shows the look name, or "dye" when the dye is not
                // neutral. For weapons it shows the item's marker. A null tag is passed on to
                // LookBadge.Show, which clears the badge.
                tag = Transmog.GetLook(player, look.Value) ?? (Dye.Get(player, look.Value).IsNeutral ? null : "dye");
            }
            else if (item != null && Transmog.IsWeapon(item))
            {
                tag = Transmog.ItemMarker(item);
            }
            LookBadge.Show(element.transform, tag);

            if (item == null)
            {
                // An empty coin cell shows a faded coin icon at alpha 0.25. Every other empty cell
                // shows no icon.
                Sprite placeholder = slot.Kind == GearSlot.Coins ? CoinIcon() : null;
                element.m_icon.enabled = placeholder != null;
                element.m_icon.sprite = placeholder;
                element.m_icon.color = new Color(1f, 1f, 1f, 0.25f);
                element.m_equiped.enabled = false;
                element.m_amount.enabled = false;
                if (element.m_quality != null) { element.m_quality.enabled = false; }
                element.m_durability.gameObject.SetActive(false);
                return;
            }

            element.m_icon.enabled = true;
            element.m_icon.sprite = item.GetIcon();
            // The icon is greyed while the item is the one being dragged, or when it sits in an
            // armour slot without being equipped.
            bool cannotEquip = item == drag || Topology.IsArmorSlot(slot.Kind) && !item.m_equipped;
            element.m_icon.color = cannotEquip ? Color.grey : Color.white;
            element.m_equiped.enabled = item.m_equipped;
            bool stacked = item.m_shared.m_maxStackSize > 1;
            element.m_amount.enabled = stacked;
            if (stacked)
            {
                // The coin cell shows the player's total coins. Other stackables show "stack/max",
                // for example "7/20".
                element.m_amount.text = slot.Kind == GearSlot.Coins ? Coins.Total(player).ToString() : item.m_stack + "/" + item.m_shared.m_maxStackSize;
            }
            if (element.m_quality != null)
            {
                element.m_quality.enabled = item.m_shared.m_maxQuality > 1;
                element.m_quality.text = item.m_quality.ToString();
            }
            // The bar appears only for items that use durability and are below maximum. An item at
            // 0 or less passes 1 to SetValue instead of its percentage.
            bool showDurability = item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
            element.m_durability.gameObject.SetActive(showDurability);
            if (showDurability)
            {
                element.m_durability.SetValue(item.m_durability <= 0f ? 1f : item.GetDurabilityPercentage());
            }
        }

        /// <summary>
        /// Cached after the first successful lookup. Until ObjectDB exists and the "Coins" prefab
        /// resolves, each call tries again.
        /// </summary>
        private static Sprite CoinIcon()
        {
            if (s_coinIcon == null && ObjectDB.instance != null)
            {
                ItemDrop coins = ObjectDB.instance.GetItemPrefab("Coins")?.GetComponent<ItemDrop>();
                s_coinIcon = coins != null ? coins.m_itemData.GetIcon() : null;
            }
            return s_coinIcon;
        }

        private static bool Accepts(GearSlot slot, ItemDrop.ItemData item) => Topology.Accepts(slot, item);

        /// <summary>
        /// With nothing dragged: an empty cell does nothing, and any other gear cell is handed to
        /// Equipment.TakeOut. With a drag: the item must already be in the player's inventory and
        /// accepted by the slot, or the player gets a centre message. Otherwise the game's drag is
        /// cleared and the item is put into the slot.
        /// </summary>
        private static void OnLeftClick(Slot slot)
        {
            Player player = Player.m_localPlayer;
            if (player == null || s_gui == null) { return; }
            ItemDrop.ItemData drag = Access.DragItem.Invoke(s_gui);
            if (drag == null)
            {
                if (slot.Item == null) { return; }
                // Quickslot, food, mead and coin cells lift their stack into the game's own drag.
                if (slot.Kind >= GearSlot.Quick1 || slot.Kind == GearSlot.Coins)
                {
                    Access.StartDrag(s_gui, slot.Item, player.GetInventory());
                }
                else
                {
                    Equipment.TakeOut(player, slot.Item);
                }
                return;
            }

            if (!player.GetInventory().ContainsItem(drag))
            {
                player.Message(MessageHud.MessageType.Center, "Take the item into your inventory first");
                return;
            }
            if (!Accepts(slot.Kind, drag))
            {
                player.Message(MessageHud.MessageType.Center, "This item does not fit into " + (slot.Label ?? "this slot"));
                return;
            }
            Access.ClearDrag(s_gui);
            PutIntoSlot(player, slot.Kind, drag);
        }

        /// <summary>
        /// Moves the item into the slot's cell, then decides whether to equip it. Quickslot-range
        /// kinds, coins, extra slots and items already equipped are left as they are. A shield is
        /// equipped if it replaced an equipped item, or if the left hand is empty and the right
        /// hand holds a one-handed weapon or torch. Utility slots are equipped if they replaced an
        /// equipped item or if Access.AmmoItem returns null. Every other slot equips the item.
        /// </summary>
        private static void PutIntoSlot(Player player, GearSlot kind, ItemDrop.ItemData item)
        {
            // Read before the move, so replacedEquipped describes what was in the cell beforehand.
            ItemDrop.ItemData current = Equipment.ItemIn(player, kind);
            bool replacedEquipped = current != null && current.m_equipped;
            Equipment.MoveToCell(player, item, Topology.Cell(player, kind));
            if (kind >= GearSlot.Quick1 || kind == GearSlot.Coins || Topology.IsExtraSlot(kind) || item.m_equipped) { return; }
            ItemDrop.ItemData other = Access.RightItem.Invoke(player);
            bool wieldable = kind == GearSlot.Shield
                ? replacedEquipped || Access.LeftItem.Invoke(player) == null
                    && other != null && (other.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon || other.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch)
                : kind == GearSlot.Utility || kind == GearSlot.Utility2 || kind == GearSlot.Utility3
                    ? replacedEquipped || Access.AmmoItem.Invoke(player) == null
                    : true;
            if (wieldable) { player.EquipItem(item, true); }
        }

        private static void OnRightClick(Slot slot)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { return; }
            // The cached item counts only while it is still in the inventory, which guards against
            // a stale Slot.Item since the last Refresh.
            ItemDrop.ItemData real = slot.Item != null && player.GetInventory().ContainsItem(slot.Item) ? slot.Item : null;
            Transmog.Piece? look = Transmog.PieceFor(slot.Kind);
            // Armour and shield slots open the skin menu even when empty. Weapons open the weapon
            // skin menu. Any other item is used on the player.
            if (look.HasValue) { SkinMenu.OpenForPiece(player, look.Value); return; }
            if (real != null && Transmog.IsWeapon(real)) { SkinMenu.OpenForWeapon(player, real); return; }
            if (real != null) { player.UseItem(null, real, true); }   // consumes food / drinks mead
        }

        /// <summary>
        /// Fills the cell's tooltip with the game's item tooltip for the stored item, or blanks it
        /// when the cell is empty.
        /// </summary>
        private static void OnHover(Slot slot)
        {
            UITooltip tooltip = slot.Element.m_tooltip;
            if (tooltip == null) { return; }
            if (slot.Item != null)
            {
                Access.CreateItemTooltip(s_gui.m_playerGrid, slot.Item, tooltip);
            }
            else
            {
                tooltip.Set("", "", null, default);
            }
        }
    }
}
