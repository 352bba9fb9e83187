/*
 * Builds and drives an extra equipment panel that sits beside the game's inventory screen. Tick is
 * the per-frame entry point: it builds the panel once for each InventoryGui instance, shows it
 * only while the inventory is open, then sizes it with Layout and redraws it with Refresh. Build
 * clones the game's own prefabs (the Crafting tab button, the inventory element, the recipe
 * scrollbar and the item tooltip) under s_root and s_body, places each piece from a named
 * PanelLayout part and records every slot in s_slots. Refresh rereads the player's items, set and
 * key bindings every frame, while the slot handlers move items through Equipment using the game's
 * drag state. An exception while building or updating sets s_failed, and the panel then stays off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraneNo.Core;
using static BraneNo.Core.Access;
using BraneNo.Patches;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BraneNo.UI
{
    /// <summary>The Gearhold panel.
    ///
    /// Equipment, utility, custom, food, mead, ammo and quickslot slots, the
    /// three set tabs and a character sheet, hung beside the inventory. The
    /// vanilla grid stays where it is; Gearhold is added, not put in front of
    /// anything.</summary>
    internal static class GearholdPanel
    {
        /// <summary>
        /// Unscaled panel width in design units; Layout scales the whole root so that this width
        /// fits the free space.
        /// </summary>
        private const float DesignWidth = 460f;
        private const float SlotTop = 178f;
        private const float SlotStep = 88f;
        /// <summary>
        /// Root height used while an open container overlaps the panel; only the tabs and titles
        /// remain visible at this height.
        /// </summary>
        private const float CompactHeight = 140f;
        /// <summary>
        /// Default on-screen size of a slot; AddSlot scales the cloned element to reach it.
        /// </summary>
        private const float SlotSize = 64f;
        private const float QuickSize = 46f;
        /// <summary>
        /// Read on every access, so it follows whatever layout PanelLayout.Load last read.
        /// </summary>
        private static float DesignHeight => PanelLayout.Height;
        /// <summary>
        /// Every slot built by AddSlot, in build order; Refresh walks this list each frame, and
        /// Build clears it before rebuilding.
        /// </summary>
        private static readonly List<Slot> s_slots = new List<Slot>();
        /// <summary>
        /// Shared four-corner buffer for GetWorldCorners; each caller has to read the corners it
        /// needs before the next call overwrites them.
        /// </summary>
        private static readonly Vector3[] s_corners = new Vector3[4];
        /// <summary>
        /// The InventoryGui the panel was built for; a different instance makes Tick rebuild.
        /// </summary>
        private static InventoryGui s_gui;
        /// <summary>
        /// One tab per set, indexed by set number; Refresh disables the active set's tab.
        /// </summary>
        private static readonly Button[] s_tabs = new Button[Topology.SetCount];
        /// <summary>
        /// Root of the panel, parented to the player column's frame; it is destroyed on a failed
        /// build.
        /// </summary>
        private static RectTransform s_root;
        /// <summary>
        /// Holds everything except the board, titles and set tabs, so hiding it leaves the compact
        /// strip.
        /// </summary>
        private static RectTransform s_body;
        private static TMP_Text s_stats;
        private static TMP_Text s_footer;
        /// <summary>
        /// Once set, Tick does nothing past the three sub-ticks; nothing in this class clears it.
        /// </summary>
        private static bool s_failed;

        /// <summary>Whether the ammo drawer is open; collapsed by default.</summary>
        private static bool s_ammoOpen;

        /// <summary>
        /// The drawer's background object; the ammo slots are siblings in s_body, not children of
        /// it, so they are hidden separately through Slot.InDrawer.
        /// </summary>
        private static GameObject s_ammoBox;
        /// <summary>
        /// The label of the ammo toggle button; it may be null, and Refresh rewrites its text every
        /// frame.
        /// </summary>
        private static TMP_Text s_ammoButton;
        /// <summary>
        /// True when the toggle button's layout width is below 60, in which case only an arrow is
        /// shown.
        /// </summary>
        private static bool s_ammoNarrow;

        /// <summary>Weapon 2's title and key button, shown together with its
        /// slot.</summary>
        private static GameObject s_holsterTitle;

        /// <summary>
        /// The Button object that holds Weapon 2's key text, found by walking up from that text.
        /// </summary>
        private static GameObject s_holsterKey;

        /// <summary>Refreshing the whole character sheet formats a dozen skill
        /// lines, so it happens only while the inventory is open (which runs at
        /// display framerate) and at this interval rather than every frame.</summary>
        private static float s_nextSheet;

        /// <summary>
        /// Per-slot state linking one cloned inventory element to the gear slot it shows.
        /// </summary>
        private sealed class Slot
        {
            /// <summary>
            /// Which gear slot this element shows; the click, hover and draw paths all branch on
            /// it.
            /// </summary>
            public GearSlot Kind;
            public InventoryElement Element;
            /// <summary>
            /// The element's vanilla hotkey label, disabled at build time.
            /// </summary>
            public TMP_Text Binding;
            /// <summary>
            /// The text inside this slot's key-rebind button; Refresh treats its parent as the
            /// button itself.
            /// </summary>
            public TMP_Text KeyButton;
            /// <summary>
            /// Overrides Plugin.KeyFor(Kind) when set (used by the ammo and Weapon 2 slots).
            /// </summary>
            public ConfigEntry<KeyboardShortcut> KeyEntry;
            /// <summary>
            /// Caption under the slot; it is null when AddSlot got no label.
            /// </summary>
            public TMP_Text Caption;
            /// <summary>
            /// The item cached by the last Refresh; the click and hover handlers read this value
            /// and do not query the player again.
            /// </summary>
            public ItemDrop.ItemData Item;
            /// <summary>
            /// Used in tooltips and messages; it may be null, and OnLeftClick then says "this
            /// slot".
            /// </summary>
            public string Label;
            /// <summary>Shown only while the ammo drawer is open.</summary>
            public bool InDrawer;
        }

        /// <summary>
        /// Called every frame. It rebuilds when needed, shows the panel only while the inventory is
        /// open and the player's state is ready, and lays out and redraws it while shown.
        /// </summary>
        internal static void Tick()
        {
            // These three run before the InventoryGui check, so they keep ticking even with no
            // inventory screen and after the panel has failed.
            SkinMenu.Tick();
            QuickslotBarEditor.Tick();
            SlotSettings.Tick();
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            if (gui == null || s_failed) return;

            // A new InventoryGui, or a root that was destroyed, means a full rebuild on the new
            // screen.
            if (s_gui != gui || s_root == null)
            {
                try { Build(gui); }
                catch (Exception ex)
                {
                    // A panel that cannot be built must never take the game down
                    // with it.
                    s_failed = true;
                    // Whatever part of the panel was already built is removed so that no
                    // half-built panel stays on screen.
                    if (s_root != null) { UnityEngine.Object.Destroy(s_root.gameObject); s_root = null; }
                    Plugin.Log.LogError("Gearhold panel could not be built, panel disabled: " + ex);
                    return;
                }
            }

            // The panel is also hidden while the quickslot bar editor is open.
            bool show = Plugin.ShowPanel.Value && InventoryGui.IsVisible() && player != null
                && GearholdState.IsReady(player) && !QuickslotBarEditor.IsOpen;
            // The active state is only written when it differs, so nothing is set again on frames
            // where it is unchanged.
            if (s_root.gameObject.activeSelf != show) s_root.gameObject.SetActive(show);
            if (!show) return;

            // Layout has to run before Refresh so that the compact state (body hidden) is known
            // for this frame.
            try { Layout(gui); Refresh(player); }
            catch (Exception ex)
            {
                // Unlike a build failure, the root is kept but switched off; the flag stops any
                // further attempts.
                s_failed = true;
                s_root.gameObject.SetActive(false);
                Plugin.Log.LogError("Gearhold panel failed, panel disabled until restart: " + ex);
            }
        }

        /// <summary>
        /// Creates the whole panel hierarchy once. Most decorations are clones of pieces of the
        /// crafting panel, and the positions come from PanelLayout parts looked up by name, so
        /// PanelLayout.Load has to run before the first Get.
        /// </summary>
        private static void Build(InventoryGui gui)
        {
            s_gui = gui;
            // Slots from a previous build would point at destroyed elements, so the list starts
            // empty.
            s_slots.Clear();

            // Parented to the mask around the player column: the panel therefore
            // shows only while the inventory itself is open, and appears atomically
            // with it instead of being switched on a few frames late.
            RectTransform playerFrame = (RectTransform)gui.m_player.parent;
            s_root = UiKit.Rect("BraneNoPanel", playerFrame);
            // With the anchors at the frame's centre and the pivot at the top centre, Layout's
            // localPosition sets where the panel's top edge sits.
            s_root.anchorMin = s_root.anchorMax = new Vector2(0.5f, 0.5f);
            s_root.pivot = new Vector2(0.5f, 1f);
            s_root.sizeDelta = new Vector2(DesignWidth, DesignHeight);

            // The crafting panel's background is the panel's board, with the
            // game's whole-screen Darken behind it.
            Image darken = UiKit.Named(gui.m_crafting, "Darken");
            if (darken != null) UiKit.Fill(s_root, "Darken", darken, 40);
            Image vanilla = UiKit.Named(gui.m_crafting, "Bkg") ?? UiKit.FindBackground(gui.m_crafting);
            Image board = UiKit.Fill(s_root, "Board", vanilla, 0);
            // The board takes raycasts, so clicks on empty panel space do not fall through to what
            // lies beneath.
            board.raycastTarget = true;
            if (vanilla == null) board.color = UiKit.PanelFallback;
            Plugin.Log.LogInfo("Gearhold panel background: " +
                (vanilla != null ? vanilla.name + " / " + vanilla.sprite.name : "none found, plain fallback"));

            UiKit.Named(gui.m_crafting, "BraidLineHorisontalMedium");

            // The recipe description's look frames the character sheet.
            Image sheetLook = UiKit.Named(gui.m_crafting, "Decription");

            // The crafting station name's font for titles and the recipe
            // description's font for plain text.
            TMP_Text norse = gui.m_craftingStationName;
            // Plain text falls back to the title font when the game has no recipe description
            // text.
            TMP_Text plain = gui.m_recipeDecription != null ? gui.m_recipeDecription : norse;

            PanelLayout.Load();
            PanelLayout.Part part = PanelLayout.Get("Titel");
            UiKit.Place(UiKit.Text(s_root, norse,
                "ELLENOR'S GEARHOLD", 34f, UiKit.Gold).rectTransform, part.X, part.Y, part.W, part.H);
            part = PanelLayout.Get("Untertitel");
            UiKit.Place(UiKit.Text(s_root, plain,
                "INVENTORY · LOADOUTS · QUICKSLOTS", 14f, UiKit.Dim).rectTransform, part.X, part.Y, part.W, part.H);

            // Each set tab is a clone of the Crafting tab; its click tries to switch the local
            // player to that set.
            for (int i = 0; i < Topology.SetCount; i++)
            {
                // The loop variable is copied so that each click lambda captures its own set
                // number and not the final value of i.
                int set = i;

                // Clones of the Crafting tab's decorated button.
                Button tab = UnityEngine.Object.Instantiate(gui.m_tabCraft.gameObject, s_root)
                    .GetComponent<Button>();
                tab.gameObject.name = "SetTab" + (i + 1);
                tab.gameObject.SetActive(true);
                // A fresh event drops the listeners cloned from the Crafting tab, so the clone no
                // longer opens crafting.
                tab.onClick = new Button.ButtonClickedEvent();
                tab.onClick.AddListener(() => SetSwitcher.TrySwitch(Player.m_localPlayer, set));
                // A clone without a text child keeps its original word.
                TMP_Text label = tab.GetComponentInChildren<TMP_Text>(true);
                if (label != null) label.text = "SET " + (i + 1);
                part = PanelLayout.Get("Set " + (i + 1));
                UiKit.Place((RectTransform)tab.transform,
                    part.X, part.Y, part.W, part.H);

                s_tabs[i] = tab;
            }

            // The body stretches over the whole root with zero offsets, so the two share one
            // coordinate space.
            s_body = UiKit.Rect("Body", s_root);
            s_body.anchorMin = new Vector2(0f, 0f);
            s_body.anchorMax = new Vector2(1f, 1f);
            s_body.offsetMin = s_body.offsetMax = Vector2.zero;

            // Slots that get a caption pass the caption text as the second argument and the layout
            // part name as the third.
            AddPlaced(gui, GearSlot.Helmet, "Head", "Kopf");
            AddPlaced(gui, GearSlot.Chest, "Chest", "Brust");
            AddPlaced(gui, GearSlot.Legs, "Legs", "Beine");
            AddPlaced(gui, GearSlot.Shoulder, "Cape", "Cape");
            AddPlaced(gui, GearSlot.Shield, "Shield", "Schild");
            AddPlaced(gui, GearSlot.Trinket, "Trinket 1", "Trinket 1");
            AddPlaced(gui, GearSlot.Trinket2, "Trinket 2", "Trinket 2");
            AddPlaced(gui, GearSlot.Trinket3, "Trinket 3", "Trinket 3");
            AddPlaced(gui, GearSlot.Coins, null, "Münzen");

            // The custom slots, each with its own key button; their captions
            // are renamed from the sheet refresh.
            for (int i = 0; i < Topology.CustomSlotCount; i++)
            {
                // Relies on the custom kinds being consecutive GearSlot values starting at
                // Custom1.
                Slot custom = AddPlaced(gui, GearSlot.Custom1 + i, "Custom " + (i + 1), "Custom " + (i + 1));
                custom.KeyButton = AddPlacedKey(gui, custom.Kind, custom.Label, "Custom-Taste " + (i + 1));
            }

            // Layout parts give a centre (X, Y) and a size, with Y growing downward, so the top
            // and bottom edges are Y ∓ H/2; for example Y = 300 and H = 200 give top 200 and
            // bottom 400.
            PanelLayout.Part card = PanelLayout.Get("Charakterblatt");
            float top = card.Y - card.H / 2f;
            float sheetBottom = card.Y + card.H / 2f;

            // The gear completing the kit: three utility slots.
            AddPlaced(gui, GearSlot.Utility, "Utility 1", "Utility 1");
            AddPlaced(gui, GearSlot.Utility2, "Utility 2", "Utility 2");
            AddPlaced(gui, GearSlot.Utility3, "Utility 3", "Utility 3");

            // The sheet carries the recipe description's own patch inside the
            // rect built for it; the character's stats scroll inside.
            if (sheetLook != null)
            {
                RectTransform box = UiKit.Rect("SheetBox", s_body);
                UiKit.Place(box, card.X, card.Y, card.W, card.H);
                Image img = box.gameObject.AddComponent<Image>();
                UiKit.CopyLook(img, sheetLook, Color.clear);
                img.raycastTarget = false;
            }

            // The sheet: the character's name band above a scrollable stat list
            // (CharacterSheet).
            UiKit.Place(UiKit.Text(s_body, norse, "YOUR VIKING", 22f, UiKit.Gold)
                .rectTransform, card.X, top + 14f, card.W - 18f, 28f);
            // With that example card the name band is centred at 214 and the scrolling stats run
            // from 234 to 392.
            s_stats = BuildScrollingSheet(gui, plain, card.X, top + 34f, card.W - 16f, sheetBottom - 8f);

            // The drawer is created after the sheet, so it is drawn above earlier siblings of
            // s_body when open, and before its own button.
            BuildAmmoDrawer(gui);
            s_ammoButton = AddAmmoButton(gui);

            // The food and mead rows, each slot with its own key button.
            part = PanelLayout.Get("Food-Titel");
            UiKit.Place(UiKit.Text(s_body, norse, "FOOD", 16f, UiKit.Gold).rectTransform, part.X, part.Y, part.W, part.H);
            part = PanelLayout.Get("Mead-Titel");
            UiKit.Place(UiKit.Text(s_body, norse, "MEAD", 16f, UiKit.Gold).rectTransform, part.X, part.Y, part.W, part.H);
            for (int i = 0; i < Topology.FoodSlotCount; i++)
            {
                // No caption is drawn for food slots; the label is set only for key-button and
                // tooltip text.
                Slot food = AddPlaced(gui, GearSlot.Food1 + i, null, "Food " + (i + 1));
                food.Label = "Food " + (i + 1);
                food.KeyButton = AddPlacedKey(gui, food.Kind, food.Label, "Food-Taste " + (i + 1));
            }
            for (int i = 0; i < Topology.MeadSlotCount; i++)
            {
                Slot mead = AddPlaced(gui, GearSlot.Mead1 + i, null, "Mead " + (i + 1));
                mead.Label = "Mead " + (i + 1);
                mead.KeyButton = AddPlacedKey(gui, mead.Kind, mead.Label, "Mead-Taste " + (i + 1));
            }

            part = PanelLayout.Get("Weapon-2-Titel");
            TMP_Text weapon2Title = UiKit.Text(s_body, norse, "WEAPON 2", 13f, UiKit.Gold);
            UiKit.Place(weapon2Title.rectTransform, part.X, part.Y, part.W, part.H);
            s_holsterTitle = weapon2Title.gameObject;

            // Weapon 2 binds to a config entry of its own and not to Plugin.KeyFor.
            Slot holster = AddPlaced(gui, GearSlot.Holster, null, "Weapon 2");
            holster.Label = "Weapon 2";
            holster.KeyEntry = Plugin.Weapon2SwapKey;
            part = PanelLayout.Get("Weapon-2-Taste");
            holster.KeyButton = AddKeyButton(gui, holster.KeyEntry, holster.Label,
                part.X, part.Y, part.W, part.H);
            // Null when the key button has no text; Refresh then skips the Weapon 2 key toggling.
            s_holsterKey = holster.KeyButton.GetComponentInParent<Button>()?.gameObject;

            // The quickslots, each with its own key button.
            part = PanelLayout.Get("Quickslot-Titel");
            UiKit.Place(UiKit.Text(s_body, norse, "QUICKSLOTS · ACTIVE SET", 16f, UiKit.Gold).rectTransform, part.X, part.Y, part.W, part.H);
            // Quickslot kinds come from Topology.QuickSlot(i) and not from enum arithmetic.
            for (int i = 0; i < Topology.QuickslotCount; i++)
            {
                Slot quick = AddPlaced(gui, Topology.QuickSlot(i), null, "Quickslot " + (i + 1));
                quick.Label = "Quickslot " + (i + 1);
                quick.KeyButton = AddPlacedKey(gui, quick.Kind, quick.Label, "Quickslot-Taste " + (i + 1));
            }

            part = PanelLayout.Get("Fußzeile");
            s_footer = UiKit.Text(s_body, plain, "", 12f, UiKit.Dim);
            UiKit.Place(s_footer.rectTransform, part.X, part.Y, part.W, part.H);

            // The HUD bar settings button.
            part = PanelLayout.Get("HUD-Zahnrad");
            // The gear icon opens the on-screen bar editor, which in turn hides this panel through
            // Tick's IsOpen check.
            Button settings = UiKit.IconButton(s_body, "Settings", UiKit.GearIcon, part.X, part.Y, part.W,
                QuickslotBarEditor.Open);
            AddTooltip(gui, settings.gameObject, "HUD bars",
                "Move, resize and turn the quickslot, food and mead bars on your screen.");
            s_root.sizeDelta = new Vector2(DesignWidth, DesignHeight);

            AddTransmogButton(gui);

            // Built hidden; Tick activates the panel on the first frame it should show.
            s_root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds a clipped, vertically scrolling text area between top and bottom (downward design
        /// coordinates) and returns the text that Refresh fills with the character sheet.
        /// </summary>
        private static TMP_Text BuildScrollingSheet(InventoryGui gui, TMP_Text font, float x, float top, float width, float bottom)
        {
            RectTransform view = UiKit.Rect("SheetView", s_body);
            // The view is centred between the two edges, for example top 234 and bottom 392 give
            // centre 313 and height 158.
            UiKit.Place(view, x, (top + bottom) / 2f, width, bottom - top);
            // RectMask2D clips the stat text to the view's rectangle.
            view.gameObject.AddComponent<RectMask2D>();
            // An almost invisible image gives the view a raycast target, so the mouse wheel and
            // dragging work over blank parts of the sheet.
            view.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.001f);

            TMP_Text text = UiKit.Text(view, font, "", 13.5f, UiKit.Parchment, TextAlignmentOptions.TopLeft);
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.lineSpacing = -8f;
            RectTransform rect = text.rectTransform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = Vector2.zero;
            // Anchored to the top edge and 14 units narrower than the view, which leaves room for
            // the scrollbar.
            rect.sizeDelta = new Vector2(-14f, 0f);
            // The fitter grows the text's height to its content, and that height is what the
            // ScrollRect scrolls.
            text.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            ScrollRect scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = view;
            scroll.content = rect;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement with no inertia keeps the list from overshooting its ends.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            scroll.scrollSensitivity = 25f;
            // Without the recipe list's scrollbar to clone, the sheet still scrolls by wheel, just
            // with no bar.
            if (gui.m_recipeListScroll != null)
            {
                Scrollbar bar = UnityEngine.Object.Instantiate(
                    gui.m_recipeListScroll.gameObject, s_body).GetComponent<Scrollbar>();
                // Replacing the event drops listeners cloned from the recipe list.
                bar.onValueChanged = new Scrollbar.ScrollEvent();
                // The bar is 10 wide and centred 5 units inside the view's right edge, so it sits
                // flush with that edge.
                UiKit.Place((RectTransform)bar.transform, x + width / 2f - 5f, (top + bottom) / 2f, 10f, bottom - top);
                bar.direction = Scrollbar.Direction.BottomToTop;
                scroll.verticalScrollbar = bar;
                // The bar hides itself whenever the whole sheet fits in the view.
                scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            }
            return text;
        }

        /// <summary>A button into the look designer: a clone of the game's
        /// decorated Crafting tab, showing an icon instead of its word.</summary>
        private static void AddTransmogButton(InventoryGui gui)
        {
            // Built on s_body, so it disappears in compact mode along with the slots.
            Button button = UnityEngine.Object.Instantiate(gui.m_tabCraft.gameObject, s_body)
                .GetComponent<Button>();
            button.gameObject.name = "TransmogButton";
            button.gameObject.SetActive(true);
            button.interactable = true;
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() =>
            {
                Player player = Player.m_localPlayer;
                // Ignored while an item is being dragged; otherwise the designer opens on the
                // helmet piece.
                if (player != null && DragItem(s_gui) == null) SkinMenu.OpenForPiece(player, Transmog.Piece.Helmet);
            });

            // Fixed coordinates and not a layout part: x reuses QuickSize (46), y 48, size 60 by
            // 50.
            UiKit.Place((RectTransform)button.transform, QuickSize, 48f, 60f, 50f);
            // Every cloned text is hidden so that only the icon shows.
            foreach (TMP_Text label in button.GetComponentsInChildren<TMP_Text>(true)) label.gameObject.SetActive(false);
            RectTransform icon = UiKit.Rect("Icon", button.transform);
            icon.anchorMin = Vector2.zero;
            icon.anchorMax = Vector2.one;
            // The icon fills the button inset by 8 units horizontally and 6 units vertically.
            icon.offsetMin = new Vector2(8f, 6f);
            icon.offsetMax = new Vector2(-8f, -6f);
            Image image = icon.gameObject.AddComponent<Image>();
            image.sprite = UiKit.TransmogIcon;
            image.preserveAspect = true;
            image.color = UiKit.Gold;
            image.raycastTarget = false;

            AddTooltip(gui, button.gameObject, "Looks & colors",
                "Change how your armour and shield look and dye them.\n(Also: Shift+right-click an armour slot.)");
        }

        /// <summary>Plain-language hover descriptions, borrowed from the game's
        /// own item tooltip prefab.</summary>
        private static void AddTooltip(InventoryGui gui, GameObject target, string topic, string text)
        {
            // The tooltip prefab of the inventory element; if the element or its tooltip is
            // missing, the target gets no tooltip.
            GameObject prefab = gui.m_playerGrid.m_elementPrefab
                .GetComponent<InventoryElement>()?.m_tooltip?.m_tooltipPrefab;
            if (prefab == null) return;
            // An existing UITooltip is reused so that a second call only rewrites the topic and
            // text.
            UITooltip tip = target.GetComponent<UITooltip>() ?? target.AddComponent<UITooltip>();
            tip.m_tooltipPrefab = prefab;
            tip.m_topic = topic;
            tip.m_text = text;
        }

        /// <summary>Positions a slot and its key button from the named design
        /// map (see PanelLayout) - the numbers live in one table, not twelve
        /// call sites.</summary>
        private static Slot AddPlaced(InventoryGui gui, GearSlot kind, string label, string part)
        {
            // The part's width is used as the slot size; its height is ignored.
            PanelLayout.Part spec = PanelLayout.Get(part);
            return AddSlot(gui, kind, label, spec.X, spec.Y, spec.W);
        }

        /// <summary>
        /// Looks up the binding for the slot kind through Plugin.KeyFor and places the button from
        /// the named part.
        /// </summary>
        private static TMP_Text AddPlacedKey(InventoryGui gui, GearSlot kind, string name, string part)
        {
            PanelLayout.Part spec = PanelLayout.Get(part);
            return AddKeyButton(gui, Plugin.KeyFor(kind), name,
                spec.X, spec.Y, spec.W, spec.H);
        }

        /// <summary>The button that opens and closes the ammo drawer; a narrow
        /// button shows only an arrow.</summary>
        private static TMP_Text AddAmmoButton(InventoryGui gui)
        {
            // Another Crafting tab clone; its label text is left to Refresh, which sets it from
            // s_ammoOpen.
            PanelLayout.Part part = PanelLayout.Get("AMMO-Knopf");
            Button button = UnityEngine.Object.Instantiate(gui.m_tabCraft.gameObject, s_body)
                .GetComponent<Button>();
            button.gameObject.name = "AmmoToggle";
            button.gameObject.SetActive(true);
            button.interactable = true;
            button.onClick = new Button.ButtonClickedEvent();
            // The click only flips the flag; Refresh shows or hides the drawer and the ammo slots
            // on the next frame.
            button.onClick.AddListener(() => { s_ammoOpen = !s_ammoOpen; });
            UiKit.Place((RectTransform)button.transform, part.X, part.Y, part.W, part.H);

            TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
            AddTooltip(gui, button.gameObject, "Ammo", "Arrows and bolts: open to see the three ammo slots and their keys (Alt+1/2/3 switch the ammo in use).");
            // For example, a part width of 48 gives the arrow-only form ("◀" / "▶"), while 60 or
            // more gives "AMMO ▲" / "AMMO ▼".
            s_ammoNarrow = part.W < 60f;
            return label;
        }

        /// <summary>The drawer the ammo button opens: the three ammo slots,
        /// each with its own assign-the-next-key button.</summary>
        private static void BuildAmmoDrawer(InventoryGui gui)
        {
            // Builds the hidden drawer background and the ammo slots with their key buttons, which
            // the ammo button later opens.
            PanelLayout.Part part = PanelLayout.Get("Ammo-Dropdown");
            RectTransform box = UiKit.Rect("AmmoDrawer", s_body);
            UiKit.Place(box, part.X, part.Y, part.W, part.H);
            Image boxImage = box.gameObject.AddComponent<Image>();
            Image sheetLook = UiKit.Named(gui.m_crafting, "Bkg") ?? UiKit.FindBackground(gui.m_crafting);
            // The crafting background is copied at full white tint; without it the drawer is a 92%
            // opaque black box.
            if (sheetLook != null) UiKit.CopyLook(boxImage, sheetLook, Color.white);
            else boxImage.color = new Color(0f, 0f, 0f, 0.92f);
            boxImage.raycastTarget = true;
            s_ammoBox = box.gameObject;
            // Starts closed, in step with s_ammoOpen's default of false.
            s_ammoBox.SetActive(false);

            // Each ammo slot is marked InDrawer, so Refresh shows it only while the drawer is
            // open; Plugin.KeyAmmo needs at least AmmoSlotCount entries.
            for (int i = 0; i < Topology.AmmoSlotCount; i++)
            {
                Slot ammo = AddPlaced(gui, Topology.AmmoSlot(i), null, "Ammo " + (i + 1));
                ammo.Label = "Ammo " + (i + 1);
                ammo.InDrawer = true;
                ammo.KeyEntry = Plugin.KeyAmmo[i];
                PanelLayout.Part keyPart = PanelLayout.Get("Ammo-Taste " + (i + 1));
                ammo.KeyButton = AddKeyButton(gui, ammo.KeyEntry,
                    ammo.Label, keyPart.X, keyPart.Y, keyPart.W, keyPart.H);
            }
        }

        /// <summary>Key-rebind buttons are clones of the Crafting tab's small
        /// decorated button, with the word set at 13pt.</summary>
        private static TMP_Text AddKeyButton(InventoryGui gui, GearSlot slot, string name, float x, float y)
        {
            return AddKeyButton(gui, Plugin.KeyFor(slot), name, x, y, 48f, 24f);
        }

        /// <summary>
        /// Clones the Crafting tab as a key button that starts a rebind of the given config entry
        /// when clicked; it returns the button's text, which may be null, for Refresh to update.
        /// </summary>
        private static TMP_Text AddKeyButton(InventoryGui gui, ConfigEntry<KeyboardShortcut> key,
            string name, float x, float y, float width, float height)
        {
            Button button = UnityEngine.Object.Instantiate(gui.m_tabCraft.gameObject, s_body)
                .GetComponent<Button>();
            button.gameObject.name = "Key" + name;
            button.gameObject.SetActive(true);
            button.interactable = true;
            button.onClick = new Button.ButtonClickedEvent();
            // While KeyRebinder waits on this entry, Refresh shows "..." in the button.
            button.onClick.AddListener(() => KeyRebinder.Begin(key));
            UiKit.Place((RectTransform)button.transform, x, y, width, height);

            // Refresh uses this text's parent as the button to show or hide, so the text has to be
            // a direct child of the button.
            TMP_Text text = button.GetComponentInChildren<TMP_Text>(true);
            if (text != null)
            {
                // One line at a fixed size: a sequence too long for the box
                // ends in an ellipsis.
                text.enableAutoSizing = false;
                text.fontSize = 13f;
                text.textWrappingMode = TextWrappingModes.NoWrap;
                text.overflowMode = TextOverflowModes.Ellipsis;
            }

            // The tab prefab has no tooltip of its own, so the inventory's one
            // is borrowed and the button's name + instructions put on it.
            UITooltip tip = button.GetComponent<UITooltip>();
            // Only when the clone has no tooltip of its own is one added from the inventory
            // element's prefab; without that prefab the button works with no tooltip.
            if (tip == null)
            {
                GameObject tipPrefab = gui.m_playerGrid.m_elementPrefab
                    .GetComponent<InventoryElement>()?.m_tooltip?.m_tooltipPrefab;
                if (tipPrefab == null) return text;
                tip = button.gameObject.AddComponent<UITooltip>();
                tip.m_tooltipPrefab = tipPrefab;
            }
            // The topic and instructions are written whether the tooltip was found or added.
            tip.m_topic = name;
            tip.m_text = "Click, then press the new key (Shift / Ctrl / Alt allowed).\nEsc cancels · Delete clears.";
            return text;
        }

        /// <summary>
        /// Clones the game's inventory element as a slot, scales it to the requested size, wires
        /// its input to this class and adds it to s_slots. Coordinates are design units from the
        /// body's top-left corner, with y growing downward.
        /// </summary>
        private static Slot AddSlot(InventoryGui gui, GearSlot kind, string label, float x, float y, float size = SlotSize)
        {
            GameObject element = UnityEngine.Object.Instantiate(gui.m_playerGrid.m_elementPrefab, s_body);
            element.name = "Slot" + kind;
            RectTransform r = (RectTransform)element.transform;

            // The prefab is an icon frame ~64px wide; its handlers hang off a
            // child, so scale the element instead of editing the prefab.
            Vector2 native = r.sizeDelta.x > 1f ? r.sizeDelta : new Vector2(size, size);
            // A prefab width of 1 or less counts as unusable, and the requested size is used as
            // the native size, which gives a scale of 1.
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0.5f, 0.5f);
            // Design y grows downward, so it is negated for Unity's upward anchored position.
            r.anchoredPosition = new Vector2(x, -y);
            // For example, a native width of 64 and size 46 give a scale of 0.71875.
            r.localScale = Vector3.one * (size / native.x);

            Slot slot = new Slot { Kind = kind, Element = element.GetComponent<InventoryElement>(), Label = label };

            // Rebind the element's input handlers to this slot.
            UIInputHandler input = element.GetComponentInChildren<UIInputHandler>();
            // Replacing the handlers stops the cloned element from acting on the vanilla grid;
            // each lambda captures this Slot.
            if (input != null)
            {
                input.m_onLeftClick = _ => OnLeftClick(slot);
                input.m_onRightDown = _ => OnRightClick(slot);
                input.m_onPointerEnter = _ => OnHover(slot);
            }

            // The vanilla hotkey number is hidden because the panel shows its own key buttons.
            slot.Binding = element.transform.Find("binding")?.GetComponent<TMP_Text>();
            if (slot.Binding != null) slot.Binding.enabled = false;

            // The caption sits below the slot: y + size/2 + 11, so y = 200 and size 64 put its
            // centre at 243.
            if (label != null)
            {
                // The caption uses the recipe description font directly, not the fallback Build
                // passes as plain text.
                TMP_Text caption = UiKit.Text(s_body, gui.m_recipeDecription, label, 13f, UiKit.Dim);
                UiKit.Place(caption.rectTransform, x, y + size / 2f + 11f, 110f, 18f);
                slot.Caption = caption;
            }

            s_slots.Add(slot);
            return slot;
        }

        /// <summary>Scales the panel to the space between the player column and
        /// the crafting column, and hides its body when an open container would
        /// overlap it.</summary>
        private static void Layout(InventoryGui gui)
        {
            // Works in the frame's local space; it takes the gap between the player column's right
            // edge and the crafting column (or the frame's right edge), then scales and positions
            // the root and chooses compact mode.
            RectTransform frame = (RectTransform)s_root.parent;
            // Corners come in Unity's order: 0 bottom-left, 1 top-left, 2 top-right, 3
            // bottom-right.
            gui.m_player.GetWorldCorners(s_corners);
            float left = frame.InverseTransformPoint(s_corners[2]).x;
            float top = frame.InverseTransformPoint(s_corners[1]).y;

            // Without a visible crafting column, the panel extends to 20 units short of the
            // frame's right edge.
            float right = frame.rect.xMax - 20f;
            if (gui.m_crafting != null && gui.m_crafting.gameObject.activeInHierarchy)
            {
                gui.m_crafting.GetWorldCorners(s_corners);
                right = frame.InverseTransformPoint(s_corners[0]).x;
            }

            // For example, left 100 and right 492 give 368, and 368/460 = 0.8.
            float availWidth = right - left - 24f;   // room at 1:1 after margins
            // The vertical room runs from the player column's top down to 70 units above the
            // frame's bottom.
            float availHeight = top - (frame.rect.yMin + 70f);

            // An open container over the panel's space folds it to its compact
            // height, with the body hidden.
            bool compact = gui.IsContainerOpen() && Overlaps(gui.m_container, frame, left, right, top, DesignHeight);
            float height = compact ? CompactHeight : DesignHeight;
            // The smaller of the two ratios wins and is clamped to 0.45–1, so the panel never
            // grows past design size and never shrinks below 45%, even if it then exceeds the gap.
            float scale = Mathf.Clamp(Mathf.Min(availWidth / DesignWidth, availHeight / height), 0.45f, 1f);

            // Compact hides every slot and the sheet; the board, titles and set tabs are direct
            // children of the root and stay.
            s_body.gameObject.SetActive(!compact);
            s_root.sizeDelta = new Vector2(DesignWidth, height);
            s_root.localScale = Vector3.one * scale;
            // Centred between left and right with its top edge on the player column's top, because
            // the root's pivot is its top centre.
            s_root.localPosition = new Vector3((left + right) / 2f, top, 0f);
        }

        /// <summary>Whether another UI element covers the part of the panel's
        /// space that it would occupy at the given height.</summary>
        private static bool Overlaps(RectTransform other, RectTransform parent, float left, float right, float top, float height)
        {
            // An inactive or missing element never overlaps.
            if (other == null || !other.gameObject.activeInHierarchy) return false;
            other.GetWorldCorners(s_corners);
            Vector3 min = parent.InverseTransformPoint(s_corners[0]);
            Vector3 max = parent.InverseTransformPoint(s_corners[2]);
            // Axis-aligned overlap in parent space with strict comparisons, so elements that only
            // touch edges do not count; the panel's span is from top − height up to top.
            return max.x > left && min.x < right && max.y > top - height && min.y < top;
        }

        /// <summary>
        /// Runs every visible frame. It syncs tabs, drawer state, slot visibility, key texts and
        /// slot drawing, and refreshes the sheet, custom captions and footer every 0.25 s.
        /// </summary>
        private static void Refresh(Player player)
        {
            int activeSet = GearholdState.ActiveSet(player);
            // The active set's tab is made non-interactable, which marks it as the current one.
            for (int i = 0; i < s_tabs.Length; i++) s_tabs[i].interactable = i != activeSet;

            // The dragged item, read once, drives every slot's drop highlight and grey icon.
            ItemDrop.ItemData drag = DragItem(s_gui);

            if (s_ammoBox != null && s_ammoBox.activeSelf != s_ammoOpen) s_ammoBox.SetActive(s_ammoOpen);
            // With a null label the button keeps its cloned text.
            if (s_ammoButton != null) s_ammoButton.text = s_ammoNarrow
                ? (s_ammoOpen ? "◀" : "▶")
                : (s_ammoOpen ? "AMMO  ▲" : "AMMO  ▼");

            foreach (Slot s in s_slots)
            {
                // A slot shows when its kind is enabled, or when it is a custom slot still holding
                // an item, so such items stay reachable; drawer slots also need the drawer open.
                bool visible = (Topology.IsEnabled(s.Kind)
                                || Topology.IsCustomSlot(s.Kind) && Equipment.ItemIn(player, s.Kind) != null)
                               && (!s.InDrawer || s_ammoOpen);
                if (s.Kind == GearSlot.Holster)
                {
                    // Weapon 2's title and key button follow its slot.
                    if (s_holsterTitle != null && s_holsterTitle.activeSelf != visible) s_holsterTitle.SetActive(visible);
                    if (s_holsterKey != null && s_holsterKey.activeSelf != visible) s_holsterKey.SetActive(visible);
                }
                // The caption is switched only when the element's state changes, so the two stay
                // in step.
                if (s.Element.gameObject.activeSelf != visible)
                {
                    s.Element.gameObject.SetActive(visible);
                    if (s.Caption != null) s.Caption.gameObject.SetActive(visible);
                }
                if (!visible)
                {
                    // A hidden slot hides its key button too and skips reading and drawing, so its
                    // cached Item keeps the last value seen.
                    if (s.KeyButton != null && s.KeyButton.transform.parent.gameObject.activeSelf)
                        s.KeyButton.transform.parent.gameObject.SetActive(false);
                    continue;
                }

                s.Item = Equipment.ItemIn(player, s.Kind);
                Draw(player, s, drag);

                if (s.KeyButton != null)
                {
                    // The slot's own entry wins over the kind's default; with neither, the key
                    // text is empty.
                    ConfigEntry<KeyboardShortcut> shown = s.KeyEntry ?? Plugin.KeyFor(s.Kind);
                    string key = shown != null ? Plugin.FormatKey(shown.Value) : "";
                    // An unbound Weapon 2 shows the game's hide key, dimmed.
                    if (key.Length == 0 && s.Kind == GearSlot.Holster)
                    {
                        // Localize returns the token unchanged when it is not found, so a leading
                        // "$" means no translation, and a fixed letter is shown.
                        string hide = Localization.instance.Localize("$KEY_Hide");
                        key = "<color=#9a8c72>" + (hide.StartsWith("$") ? "R" : hide) + "</color>";
                    }
                    // The "..." marker while a rebind waits takes priority, and an empty key shows
                    // as a dash.
                    s.KeyButton.text = KeyRebinder.IsWaitingFor(shown) ? "<color=#ffc96e>...</color>"
                        : key.Length > 0 ? key : "–";
                    // Visible is always true here, so this only re-shows a button hidden on an
                    // earlier frame.
                    if (s.KeyButton.transform.parent.gameObject.activeSelf != visible)
                        s.KeyButton.transform.parent.gameObject.SetActive(visible);
                }
            }

            // Unscaled time keeps the interval running when the game's time scale changes.
            if (Time.unscaledTime >= s_nextSheet)
            {
                // The sheet is display text: a quarter-second lag is invisible
                // and saves skill-name formattings and set reads while the
                // inventory is open.
                s_nextSheet = Time.unscaledTime + 0.25f;
                s_stats.text = CharacterSheet.Build(player);

                foreach (Slot s in s_slots)
                {
                    // Custom slot captions are renamed from the slot's cached item.
                    if (Topology.IsCustomSlot(s.Kind) && s.Caption != null)
                        s.Caption.text = Topology.CustomLabel(s.Kind, s.Item);
                }

                // Records of the active set still waiting for their mod.
                string setError;
                // If the active set cannot be read, the count is 0 and the footer stays empty.
                int dormantCount = GearholdState.TryReadSet(player, activeSet, out SetPackage package, out setError)
                    ? package.Records.Count(r => ItemRecords.Parse(r).DormantReason() != null) : 0;
                s_footer.text = dormantCount > 0
                    ? string.Format("<color=#e0a040>{0} items of this set wait for their mod to return</color>", dormantCount)
                    : "";
            }
        }

        /// <summary>Skins the element the way the vanilla grid does.</summary>
        private static void Draw(Player player, Slot slot, ItemDrop.ItemData drag)
        {
            // Mirrors the vanilla grid's element drawing from the slot's cached item, the dragged
            // item and the player's state.
            InventoryElement e = slot.Element;
            ItemDrop.ItemData item = slot.Item;

            // The vanilla overlays for selection, teleport and food are switched off; the queued
            // marker shows while an equip of this item is pending.
            if (e.m_selected != null) e.m_selected.SetActive(false);
            if (e.m_queued != null) e.m_queued.enabled = item != null && player.IsEquipActionQueued(item);
            if (e.m_noteleport != null) e.m_noteleport.enabled = false;
            if (e.m_food != null) e.m_food.enabled = false;
            // The drop-focus frame lights only while the dragged item fits this slot.
            if (e.m_dropFocus != null) e.m_dropFocus.enabled = drag != null && Accepts(slot.Kind, drag);

            // Armour pieces show their look (or dye); weapons show their
            // per-item marker.
            Transmog.Piece? piece = Transmog.PieceFor(slot.Kind);
            string mark = null;
            // An armour piece shows its look name, or "dye" when it is only dyed; a weapon shows
            // its item marker.
            if (piece.HasValue) mark = Transmog.GetLook(player, piece.Value) ?? (Dye.IsDyed(player, piece.Value) ? "dye" : null);
            else if (item != null && Transmog.IsWeapon(item)) mark = Transmog.ItemMarker(item);
            LookBadge.Show(e.transform, mark);

            if (item == null)
            {
                // An empty coin slot shows a faint coin (25% alpha) and other empty slots show no
                // icon.
                Sprite icon = slot.Kind == GearSlot.Coins ? CoinIcon() : null;
                e.m_icon.enabled = icon != null;
                e.m_icon.sprite = icon;
                e.m_icon.color = new Color(1f, 1f, 1f, 0.25f);
                e.m_equiped.enabled = false;
                e.m_amount.enabled = false;
                if (e.m_quality != null) e.m_quality.enabled = false;
                e.m_durability.gameObject.SetActive(false);
                return;
            }

            e.m_icon.enabled = true;
            e.m_icon.sprite = item.GetIcon();
            // The icon is greyed while its item is being dragged, or when it sits in an armour
            // slot without being worn.
            bool unusable = item == drag || (Topology.IsArmorSlot(slot.Kind) && !item.m_equipped);
            e.m_icon.color = unusable ? Color.grey : Color.white;
            e.m_equiped.enabled = item.m_equipped;

            bool stacked = item.m_shared.m_maxStackSize > 1;
            // The coin slot shows the player's coin total, not the stack
            // size of the item behind it.
            e.m_amount.enabled = stacked;
            // A coin stack shows the player's total coins; other stacks show stack/max, such as
            // "37/50".
            if (stacked) e.m_amount.text = slot.Kind == GearSlot.Coins
                ? Coins.Total(player).ToString()
                : item.m_stack + "/" + item.m_shared.m_maxStackSize;
            if (e.m_quality != null)
            {
                // Quality is shown only for items that can go above quality 1.
                e.m_quality.enabled = item.m_shared.m_maxQuality > 1;
                e.m_quality.text = item.m_quality.ToString();
            }

            // The bar appears only when durability is below maximum; at zero or below it gets the
            // value 1 in place of the percentage.
            bool worn = item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
            e.m_durability.gameObject.SetActive(worn);
            if (worn) e.m_durability.SetValue(item.m_durability <= 0f ? 1f : item.GetDurabilityPercentage());
        }

        /// <summary>
        /// Loads the coin sprite lazily from ObjectDB's "Coins" prefab and caches it; while
        /// ObjectDB or the prefab is missing it returns null and tries again on the next call.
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
        private static Sprite s_coinIcon;

        /// <summary>
        /// Topology decides which items fit which slot.
        /// </summary>
        private static bool Accepts(GearSlot slot, ItemDrop.ItemData item) => Topology.Accepts(slot, item);

        /// <summary>
        /// With nothing dragged, a click picks up or takes out the slot's item; with a drag, it
        /// checks the item and puts it into the slot.
        /// </summary>
        private static void OnLeftClick(Slot slot)
        {
            Player player = Player.m_localPlayer;
            if (player == null || s_gui == null) return;

            ItemDrop.ItemData drag = DragItem(s_gui);
            if (drag == null)
            {
                // Clicking an empty slot with nothing dragged does nothing.
                if (slot.Item == null) return;
                // Quickslots and the kinds after them, and the coin pile, are
                // picked up as a drag; everything else is taken out.
                if (slot.Kind >= GearSlot.Quick1 || slot.Kind == GearSlot.Coins)
                {
                    // Relies on the GearSlot order: every kind from Quick1 upward, plus coins, is
                    // picked up as a drag from the player inventory.
                    StartDrag(s_gui, slot.Item, player.GetInventory());
                    return;
                }
                Equipment.TakeOut(player, slot.Item);
                return;
            }

            // An item dragged from anywhere but the player inventory, such as a container, is
            // refused with a centre message.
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

            // The drag is cleared before the move, so the item is no longer held while it changes
            // cell.
            ClearDrag(s_gui);
            PutIntoSlot(player, slot.Kind, drag);
        }

        /// <summary>
        /// Moves the item into the slot's cell and then decides whether to equip it.
        /// </summary>
        private static void PutIntoSlot(Player player, GearSlot kind, ItemDrop.ItemData item)
        {
            // The previous occupant's equipped state is read before the move, which may change it.
            ItemDrop.ItemData previous = Equipment.ItemIn(player, kind);
            bool wasEquipped = previous != null && previous.m_equipped;
            Equipment.MoveToCell(player, item, Topology.Cell(player, kind));

            // Quickslots and the kinds after them, coins, extra slots and
            // items already worn are left as placed.
            if (kind >= GearSlot.Quick1 || kind == GearSlot.Coins || Topology.IsExtraSlot(kind) || item.m_equipped) return;

            ItemDrop.ItemData right = RightItem(player);
            // This flag decides whether the item is equipped after the move.
            bool holdsOffhand;
            switch (kind)
            {
                // Because && binds tighter than ||, replacing a worn shield always equips;
                // otherwise it needs an empty left hand and a one-handed weapon or torch in the
                // right.
                case GearSlot.Shield:
                    // A shield goes on when the left hand is free and the right
                    // holds a one-handed weapon or a torch.
                    holdsOffhand = wasEquipped || LeftItem(player) == null
                        && right != null && (right.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
                                             || right.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch);
                    break;
                case GearSlot.Utility:
                case GearSlot.Utility2:
                case GearSlot.Utility3:
                    // A utility item goes on when it replaces a worn one or when no ammo item is
                    // equipped.
                    holdsOffhand = wasEquipped || AmmoItem(player) == null;
                    break;
                default:
                    // Everything else is equipped right away.
                    holdsOffhand = true;
                    break;
            }
            if (holdsOffhand) player.EquipItem(item, true);
        }

        private static void OnRightClick(Slot slot)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // Only an item still in the player's inventory can be used or opened as a weapon.
            ItemDrop.ItemData inInventory = slot.Item != null && player.GetInventory().ContainsItem(slot.Item) ? slot.Item : null;

            // Shift + right-click opens the look designer: armour pieces by
            // their piece, weapons by the item itself.
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                // An armour slot opens its piece even when empty; a weapon needs an item in the
                // inventory; anything else falls through to using the item.
                Transmog.Piece? piece = Transmog.PieceFor(slot.Kind);
                if (piece.HasValue) { SkinMenu.OpenForPiece(player, piece.Value); return; }
                if (inInventory != null && Transmog.IsWeapon(inInventory)) { SkinMenu.OpenForWeapon(player, inInventory); return; }
            }

            // Without Shift, right-click uses the item as the vanilla grid would.
            if (inInventory != null) player.UseItem(null, inInventory, true);
        }

        private static void OnHover(Slot slot)
        {
            // Reuses the element's own tooltip; an item fills it from the game's grid tooltip, and
            // an empty slot clears it.
            UITooltip tip = slot.Element.m_tooltip;
            if (tip == null) return;
            if (slot.Item != null)
            {
                Access.CreateItemTooltip(s_gui.m_playerGrid, slot.Item, tip);
                return;
            }
            tip.Set("", "", null, default(Vector2));
        }
    }
}
