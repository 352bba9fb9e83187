/*
 * Builds and runs an editor for looks and colours that sits over the inventory panel, either for
 * one armour slot or for one weapon. The slot version has slot tabs and an eight-slot preset page;
 * the weapon version has optional glow and shine rows. Every open or choice calls OpenForPiece or
 * OpenForWeapon again, which tears down and lays out the whole content panel anew from the stored
 * state. The first of these calls while closed captures an undo closure, and Close runs it unless
 * SAVE was pressed. Colour edits go through a DyeTarget adapter, so one colour section serves both
 * slots and weapons, and slider drags are queued and applied by Tick at most once per 0.2 s. Tick
 * also closes the menu when the inventory hides and rebuilds it when the dye zones change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraneNo.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BraneNo.UI
{
    /// <summary>
    /// Wardrobe for gear: re-looks one armour slot or your weapon, with colours, glow and presets.
    /// Changes that are not saved are undone when the menu closes.
    /// </summary>
    internal static class SkinMenu
    {
        /// <summary>
        /// Number of look cells per grid row; Open derives the grid height from it, e.g. 15 looks
        /// plus the Hide cell give ceil(16 / 7) = 3 rows.
        /// </summary>
        private const int Columns = 7;
        /// <summary>
        /// Side and row pitch of one grid cell; 7 rows of it give 448 units, the same as eight
        /// 56-unit preset rows.
        /// </summary>
        private const float Cell = 64f;
        private const float Pad = 20f;
        /// <summary>
        /// Also serves as the hue slider's maximum: hues in 0..1 are multiplied by 360 to set the
        /// slider and divided by it when read back.
        /// </summary>
        private const float PreviewWidth = 360f;
        private const float ColorRow = 34f;
        private const float ColorHeader = 30f;
        private const float SwatchRow = 44f;
        /// <summary>
        /// Floor applied after every section height is summed, e.g. a computed 618 becomes 640.
        /// </summary>
        private const float MinHeight = 640f;

        /// <summary>
        /// The armour slots that get tabs, in tab order; the same order sets the preset icon
        /// columns and the slots scanned for maxLooks.
        /// </summary>
        private static readonly Transmog.Piece[] s_pieces =
            {
                Transmog.Piece.Helmet, Transmog.Piece.Chest, Transmog.Piece.Legs,
                Transmog.Piece.Shoulder, Transmog.Piece.Shield,
            };
        /// <summary>
        /// Named hues as fractions of the colour wheel (0..1); the colour section turns them into
        /// swatches at fixed saturation and value, and the glow section turns them into whole
        /// degrees.
        /// </summary>
        private static readonly (string Name, float Hue)[] s_hues =
            {
                ("Red", 0f), ("Orange", 0.08f), ("Yellow", 0.15f), ("Green", 0.33f),
                ("Teal", 0.48f), ("Blue", 0.6f), ("Purple", 0.76f), ("Pink", 0.89f),
            };
        /// <summary>
        /// The InventoryGui the cached hierarchy was built under; Open rebuilds it when the
        /// instance differs.
        /// </summary>
        private static InventoryGui s_gui;
        /// <summary>
        /// Full-panel dimmer that parents the menu; its active state is what IsOpen reports.
        /// </summary>
        private static RectTransform s_blocker;
        private static RectTransform s_menu;
        /// <summary>
        /// Parent of every element made per open; Open destroys all its children before laying out
        /// again.
        /// </summary>
        private static RectTransform s_content;
        /// <summary>
        /// Undo closure captured by the first OpenForPiece or OpenForWeapon while the menu is
        /// closed; Close takes and clears it, and runs it only when not saving.
        /// </summary>
        private static Action s_revert;
        /// <summary>
        /// Dye target, zone-set Id and rebuild action of the last built colour section, compared by
        /// RedrawIfZonesChanged.
        /// </summary>
        private static DyeTarget s_builtDye;
        private static Action s_builtReopen;
        private static int s_builtZoneId;
        /// <summary>
        /// Unscaled time before which the zone check is skipped.
        /// </summary>
        private static float s_nextZoneCheck;

        private const float PresetRow = 56f;
        /// <summary>
        /// Whether a piece menu shows the preset page instead of the look grid; reset by Close and
        /// by any open without a piece and player.
        /// </summary>
        private static bool s_presetsMode;

        /// <summary>
        /// Weapon last passed to OpenForWeapon, used when rebuilding a weapon menu whose glow
        /// argument is null.
        /// </summary>
        private static ItemDrop.ItemData s_openWeapon;

        private const float ZoneRow = 46f;
        /// <summary>
        /// Index of the selected dye zone, or -1 for ALL; kept across rebuilds while s_zoneKey
        /// still matches the target's Key.
        /// </summary>
        private static int s_zone = -1;
        private static object s_zoneKey;

        /// <summary>
        /// Latest queued slider change; each new one replaces the last, so only the newest position
        /// gets applied.
        /// </summary>
        private static Action s_pending;
        private static float s_pendingSince;
        /// <summary>
        /// Unscaled time of the last flush; TickPending waits 0.2 s from it.
        /// </summary>
        private static float s_lastApplied;

        /// <summary>The last slider hue: kept for colours without saturation, so the hue slider does not jump.</summary>
        private static float s_lastHue = -1f;
        /// <summary>
        /// A 256x1 hue gradient and its sprite, built once and shared by every hue slider.
        /// </summary>
        private static Texture2D s_hueTexture;
        private static Sprite s_hueSprite;

        /// <summary>
        /// Adapter that hides whether colours belong to an armour slot of the active set or to one
        /// weapon item, so AddColorSection and ApplyDye work with either.
        /// </summary>
        private sealed class DyeTarget
        {
            public Func<ZoneSet> Zones;
            public Func<DyeValue[]> Get;
            public Action<DyeValue> SetAll;
            public Action<int, int, DyeValue> SetZone;
            public Func<Texture> BaseTexture;
            /// <summary>
            /// Highlights a zone on the preview; zone -1 stands for all zones.
            /// </summary>
            public Action<int, int> Flash;
            /// <summary>
            /// Identity of the dyed thing (the piece or the weapon); a different Key resets the
            /// selected zone to ALL.
            /// </summary>
            public object Key;
        }

        internal static bool IsOpen
        {
            get { return s_blocker != null && s_blocker.gameObject.activeSelf; }
        }

        internal static void OpenForPiece(Player player, Transmog.Piece piece)
        {
            // Only the first open captures undo state; tab switches, look choices and rebuilds
            // reopen an already open menu, so the snapshot keeps the state from before the menu
            // opened.
            if (!IsOpen)
            {
                // Snapshots the looks and dyes of the whole active gear set, so edits across all
                // tabs are undone together.
                int set = GearholdState.ActiveSet(player);
                string looks0 = Transmog.ReadSetLooks(player, set), dyes0 = Dye.ReadSet(player, set);
                // The closure writes back to the captured set index, even if the active set
                // changes later.
                s_revert = delegate
                {
                    Transmog.WriteSetLooks(player, set, looks0);
                    Dye.WriteSet(player, set, dyes0);
                };
            }
            string current = Transmog.GetLook(player, piece);
            var looks = Transmog.LooksFor(player, Transmog.TypeOf(piece));
            // Largest look count over all five slots, so the grid keeps one height whichever tab
            // is shown; e.g. counts 12, 20 and 9 give 20, and 21 cells need 3 rows.
            int maxLooks = 0;
            foreach (Transmog.Piece p in s_pieces)
            {
                maxLooks = Mathf.Max(maxLooks, p == piece
                    ? looks.Count
                    : Transmog.LooksFor(player, Transmog.TypeOf(p)).Count);
            }
            // Choosing a look stores it and calls OpenForPiece again, which rebuilds the menu so
            // the selection mark follows.
            Open("LOOKS & COLORS", current, looks, maxLooks, delegate (string look)
            {
                Transmog.SetLook(player, piece, look);
                OpenForPiece(player, piece);
            }, PieceTarget(player, piece), piece, player);
        }

        internal static void OpenForWeapon(Player player, ItemDrop.ItemData weapon)
        {
            // Stored before Open so a rebuild can fall back to it when the weapon cannot glow.
            s_openWeapon = weapon;
            // As for pieces, only the first open takes a snapshot; this undo also restores glow
            // and shine.
            if (!IsOpen)
            {
                string look0 = Transmog.GetItemLook(weapon), dye0 = Dye.ReadItem(weapon);
                GlowValue glow0 = Glow.Get(weapon), shine0 = Glow.GetShine(weapon);
                s_revert = delegate
                {
                    Transmog.SetItemLook(player, weapon, look0);
                    Glow.Set(player, weapon, glow0);
                    Glow.SetShine(player, weapon, shine0);
                    Dye.WriteItem(player, weapon, dye0);
                };
            }
            string current = Transmog.GetItemLook(weapon);
            // Looks are filtered by the weapon's item type and skill type.
            var looks = Transmog.LooksFor(player, weapon.m_shared.m_itemType,
                                          weapon.m_shared.m_skillType);
            // The title is the localized item name in upper case plus " LOOK", and the grid is
            // sized to this weapon's own look list; glow and shine rows appear only for a weapon
            // that Glow reports can take them.
            Open(Localization.instance.Localize(weapon.m_shared.m_name).ToUpperInvariant() + " LOOK",
                 current, looks, looks.Count, delegate (string look)
                 {
                     Transmog.SetItemLook(player, weapon, look);
                     OpenForWeapon(player, weapon);
                 }, WeaponTarget(player, weapon), glowPlayer: player,
                 glowWeapon: Glow.CanGlow(weapon) ? weapon : null,
                 shineWeapon: Glow.CanShine(weapon) ? weapon : null);
        }

        internal static void Close(bool save = false)
        {
            // Stops any zone highlight so it does not outlive the menu.
            ZoneFlash.Stop();
            // Saving applies a still-queued slider change first; closing without saving drops it
            // before the undo runs.
            if (save) FlushPending();
            else s_pending = null;
            // The field is cleared before the undo runs, so a second Close cannot run it twice.
            Action revert = s_revert;
            s_revert = null;
            s_builtDye = null;
            s_presetsMode = false;
            TypingGuard.End();
            InventoryHider.Restore();
            if (s_blocker != null) s_blocker.gameObject.SetActive(false);
            CharacterPreview.End();
            TextureDye.ReleaseZoneData();
            // The undo runs last, after the panel is hidden, and only while a local player exists;
            // if it throws, the error is logged as a warning and does not escape Close.
            if (!save && revert != null && Player.m_localPlayer != null)
            {
                try { revert(); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Gearhold look menu: could not undo the unsaved changes: " + e.Message);
                }
            }
        }

        internal static void Tick()
        {
            // Typing guard, zone flash and pending dye tick on every call, whether the menu is
            // open or not.
            TypingGuard.Tick();
            ZoneFlash.Tick();
            TickPending();
            // Hiding the inventory closes the menu without saving, which undoes the unsaved
            // changes.
            if (IsOpen && !InventoryGui.IsVisible()) Close();
            if (IsOpen)
            {
                CharacterPreview.Tick();
                RedrawIfZonesChanged();
            }
        }

        /// <summary>
        /// Wires the slot-based dye calls of one piece into a DyeTarget; Flash passes the piece and
        /// no item.
        /// </summary>
        private static DyeTarget PieceTarget(Player player, Transmog.Piece piece)
        {
            return new DyeTarget
            {
                Zones = delegate { return DyeRenderer.ZonesOf(player, piece); },
                Get = delegate { return Dye.GetZones(player, piece); },
                SetAll = delegate(DyeValue dye) { Dye.Set(player, piece, dye); },
                SetZone = delegate(int zone, int count, DyeValue dye) { Dye.SetZone(player, piece, zone, count, dye); },
                BaseTexture = delegate { return DyeRenderer.BaseTexture(player, piece); },
                Flash = delegate(int zone, int count) { ZoneFlash.Start(player, piece, null, zone, count); },
                Key = piece,
            };
        }

        /// <summary>
        /// Same shape as PieceTarget but for one item; Flash passes the item and no piece.
        /// </summary>
        private static DyeTarget WeaponTarget(Player player, ItemDrop.ItemData weapon)
        {
            return new DyeTarget
            {
                Zones = delegate { return DyeRenderer.WeaponZones(weapon); },
                Get = delegate { return Dye.GetItemZones(weapon); },
                SetAll = delegate(DyeValue dye) { Dye.SetItem(player, weapon, dye); },
                SetZone = delegate(int zone, int count, DyeValue dye) { Dye.SetItemZone(player, weapon, zone, count, dye); },
                BaseTexture = delegate { return DyeRenderer.WeaponTexture(weapon); },
                Flash = delegate(int zone, int count) { ZoneFlash.Start(player, null, weapon, zone, count); },
                Key = weapon,
            };
        }

        private static void RedrawIfZonesChanged()
        {
            // Checks at most once per 0.25 s of unscaled time, and only while a colour section is
            // built.
            if (s_builtDye == null || s_builtReopen == null || Time.unscaledTime < s_nextZoneCheck) return;
            s_nextZoneCheck = Time.unscaledTime + 0.25f;
            // A changed zone-set Id (0 when there is no zone set) means the chips and zone count
            // are stale, so the menu is rebuilt through the stored reopen action.
            if ((s_builtDye.Zones.Invoke()?.Id ?? 0) != s_builtZoneId) s_builtReopen.Invoke();
        }

        private static void Open(string title, string current, List<GameObject> looks, int maxLooks,
                                 Action<string> choose, DyeTarget dye = null, Transmog.Piece? tabsFor = null,
                                 Player tabPlayer = null, Player glowPlayer = null,
                                 ItemDrop.ItemData glowWeapon = null, ItemDrop.ItemData shineWeapon = null)
        {
            // Does nothing when no inventory UI exists.
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return;
            // The cached hierarchy is built once per InventoryGui instance.
            if (s_gui != gui || s_blocker == null) Build(gui);
            // Clears the previous layout back to front, so nothing from an earlier tab or mode
            // remains.
            for (int i = s_content.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(s_content.GetChild(i).gameObject);

            // Presets need a player and a piece, so a weapon menu always clears the flag.
            bool presets = s_presetsMode && tabPlayer != null && tabsFor.HasValue;
            if (!presets) s_presetsMode = false;
            // Presets cover every slot at once, so the colour and glow sections step aside.
            if (presets) { dye = null; glowPlayer = null; glowWeapon = null; shineWeapon = null; }
            bool hasDye = dye != null;
            // Tabs show only in piece looks mode, not on the preset page.
            bool hasTabs = !presets && tabsFor.HasValue && tabPlayer != null;
            // Cleared so the zone watcher stays idle unless this build adds a colour section.
            s_builtDye = null;
            int count = looks.Count + 1;   // + Hide
            // The preset page reserves 7 cell rows (448 units, equal to eight 56-unit preset
            // rows); the grid needs ceil((maxLooks + 1) / 7) rows and at least 1, e.g. 14 looks
            // give 3 rows.
            int rows = presets
                ? Mathf.CeilToInt(7f)
                : Mathf.Max(1, Mathf.CeilToInt((maxLooks + 1) / (float)Columns));
            // Fixed two-column layout: 380 units for the preview and 488 for the controls, giving
            // width 868, inner width 448 and a right-column centre at 624.
            const float leftWidth = 380f;
            const float colWidth = 488f;
            float inner = colWidth - Pad * 2;
            float cx = leftWidth + colWidth / 2f;
            float width = leftWidth + colWidth;
            // Tabs push the title row down by 40, and the list starts 24 below the title: at 94
            // without tabs, 134 with them.
            float headerTop = 70f;
            float titleTop = hasTabs ? headerTop + 40f : headerTop;
            float listTop = titleTop + 24f;
            // Height sums the grid, the colour strip (226, plus 46 with zone chips) and 124 per
            // glow or shine row, then is raised to at least 640; e.g. 3 rows with tabs and zones
            // give 134 + 192 + 20 + 272 = 618, raised to 640.
            float height = listTop + rows * Cell + Pad;
            float zoneStrip = 0f;
            if (hasDye)
            {
                // A null zone set counts as one zone, so no chip row is added.
                bool zoned = (dye.Zones.Invoke()?.Count ?? 1) > 1;
                zoneStrip = 226f + (zoned ? ZoneRow : 0f);
                height += zoneStrip;
            }
            const float sectionH = 124f;   // rule + title + swatches + reset at column width
            var glowSection = glowPlayer != null && glowWeapon != null;
            var shineSection = glowPlayer != null && shineWeapon != null;
            if (glowSection) height += sectionH;
            if (shineSection) height += sectionH;
            height = Mathf.Max(height, MinHeight);
            s_menu.sizeDelta = new Vector2(width, height);

            // BACK closes without saving, which undoes unsaved edits.
            AddButton(gui, "< BACK", 70f, ColorRow, 100f, false, delegate { Close(); });
            UiKit.Place(UiKit.Text(s_content, gui.m_craftingStationName,
                                   presets ? "LOOK PRESETS" : title, 22f, UiKit.Gold,
                                   TextAlignmentOptions.Center).rectTransform,
                        width / 2f, ColorRow, width - 300f, ColorHeader);

            // The preview fills the left column from 60 down to 68 above the bottom, leaving room
            // for SAVE centred below it.
            float previewTop = 60f, previewBottom = height - Pad - 48f;
            float previewX = leftWidth / 2f;
            CharacterPreview.CreateView(s_content, previewX, (previewTop + previewBottom) / 2f, 340f,
                                        previewBottom - previewTop);
            // SAVE closes and keeps the changes; the undo closure is dropped.
            AddButton(gui, "SAVE", previewX, height - Pad - 18f, 200f, false, delegate { Close(true); });

            if (hasTabs)
            {
                // Five tabs share the inner width at 448 / 5 = 89.6 each; the current slot's tab
                // is disabled to mark it.
                float tabWidth = inner / s_pieces.Length;
                for (int i = 0; i < s_pieces.Length; i++)
                {
                    Transmog.Piece piece = s_pieces[i];
                    AddButton(gui, PieceLabel(piece), leftWidth + Pad + tabWidth / 2f + i * tabWidth, headerTop,
                              tabWidth - 6f, piece == tabsFor.Value, delegate { OpenForPiece(tabPlayer, piece); });
                }
            }

            // The preset toggle appears whenever a player and piece are given; it flips the mode
            // and rebuilds the same piece.
            if (tabPlayer != null && tabsFor.HasValue)
            {
                Player presetPlayer = tabPlayer;
                Transmog.Piece presetPiece = tabsFor.Value;
                AddButton(gui, presets ? "LOOKS" : "PRESETS", width - Pad - 55f, ColorRow, 110f, false, delegate
                {
                    s_presetsMode = !presets;
                    OpenForPiece(presetPlayer, presetPiece);
                });
            }

            // OWN LOOK passes null, which clears the override; the button is disabled while no
            // override is set.
            if (presets) BuildPresets(gui, tabPlayer, tabsFor.Value, leftWidth, listTop - 10f, inner);
            else AddButton(gui, "OWN LOOK", cx, titleTop, inner, current == null,
                           delegate { choose(null); });

            // Look grid, skipped on the preset page; cell 0 is Hide (stored as "-"), and cell i
            // shows looks[i - 1].
            for (int i = 0; !presets && i < count; i++)
            {
                // Cell centres are x = 432 + column * 64 and y = listTop + 32 + row * 64; e.g.
                // index 9 sits in column 2, row 1.
                float x = leftWidth + Pad + 32f + (i % Columns) * Cell;
                float y = listTop + 32f + (i / Columns) * Cell;
                if (i == 0)
                {
                    AddCell(gui, null, "Hide", x, y, current == "-", delegate { choose("-"); });
                    continue;
                }
                GameObject prefab = looks[i - 1];
                // Each look prefab must carry an ItemDrop; its icon and name label the cell, and
                // the prefab name is the value that gets stored.
                ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData;
                AddCell(gui, item.GetIcon(), item.m_shared.m_name, x, y, prefab.name == current,
                        delegate { choose(prefab.name); });
            }

            // Sections stack below the grid; the 10 offset places the first divider just under the
            // last row.
            float below = listTop + rows * Cell + 10f;

            if (hasDye)
            {
                AddColorSection(gui, dye, leftWidth, colWidth, below);
                // Recorded after building so RedrawIfZonesChanged can compare Ids and rebuild with
                // the same arguments.
                s_builtDye = dye;
                s_builtZoneId = dye.Zones.Invoke()?.Id ?? 0;
                // Piece menus reopen the current tab; weapon menus fall back to the local player
                // and s_openWeapon when the glow arguments are null.
                s_builtReopen = hasTabs
                    ? (Action)delegate { OpenForPiece(tabPlayer, tabsFor.Value); }
                    : delegate { OpenForWeapon(glowPlayer ?? Player.m_localPlayer, glowWeapon ?? s_openWeapon); };
                below += zoneStrip;
            }

            if (glowSection)
            {
                AddGlowSection(gui, glowPlayer, glowWeapon, leftWidth, colWidth, below);
                below += sectionH;
            }
            if (shineSection)
            {
                AddGlowSection(gui, glowPlayer, shineWeapon, leftWidth, colWidth, below, shine: true);
            }

            // Scales the menu down to fit the blocker with a 20-unit margin on each side, never
            // above 1 or below 0.4; e.g. a 716-tall menu in a 720-tall blocker gets 680 / 716 ≈
            // 0.95.
            Rect bounds = s_blocker.rect;
            float fit = Mathf.Min(1f, (bounds.width - 40f) / width, (bounds.height - 40f) / height);
            s_menu.localScale = Vector3.one * Mathf.Max(0.4f, fit);
            s_menu.anchoredPosition = Vector2.zero;
            // Moves the blocker last among its siblings so it draws above the inventory panels.
            s_blocker.SetAsLastSibling();
            InventoryHider.Hide(s_blocker);
            s_blocker.gameObject.SetActive(true);
            CharacterPreview.Begin();
        }

        /// <summary>
        /// Eight whole-set presets: a name, one look per slot and, where saved with them, the colours.
        /// </summary>
        private static void BuildPresets(
            InventoryGui gui, Player player, Transmog.Piece piece, float ox, float top, float inner)
        {
            // Each row lays out a name field, five look boxes, a colours note and its buttons at
            // fixed offsets from the column's left edge.
            float left = ox + Pad;
            for (int i = 0; i < 8; i++)
            {
                // Copied because the for variable is shared by all closures made in the loop.
                int index = i;
                // Rows are 56 apart starting 28 below top, so all 8 rows fill 448 units.
                float y = top + 28f + i * PresetRow;
                bool has = LookPresets.Has(player, index);
                // The name field is 210 wide and centred at left + 115; it is editable only once
                // the preset holds data.
                AddNameField(gui, left + 10f + 105f, y - 18f, 210f, Pad,
                             LookPresets.NameOf(player, index), has,
                             delegate(string value) { LookPresets.SetName(player, index, value); });
                // One entry per slot in s_pieces order; "-" shows a dash for hidden, and null
                // leaves the box empty.
                string[] looks = LookPresets.LooksOf(player, index, s_pieces);
                for (int j = 0; j < s_pieces.Length; j++)
                {
                    float x = left + 22f + j * 36f;
                    RectTransform cell = UiKit.Rect("PresetLook", s_content);
                    UiKit.Place(cell, x, y + 9f, ColorRow, ColorRow);
                    Image box = cell.gameObject.AddComponent<Image>();
                    box.color = new Color(0f, 0f, 0f, has ? 0.35f : 0.15f);
                    box.raycastTarget = false;
                    if (has)
                    {
                        if (looks[j] == "-")
                            UiKit.Place(UiKit.Text(s_content, gui.m_craftingStationName, "–",
                                                   18f, UiKit.Dim, TextAlignmentOptions.Center).rectTransform,
                                        x, y + 9f, ColorRow, ColorRow);
                        else if (looks[j] != null)
                        {
                            // The stored look is a prefab name resolved through ObjectDB; an
                            // unknown name leaves the box empty.
                            GameObject prefab = ObjectDB.instance != null
                                ? ObjectDB.instance.GetItemPrefab(looks[j]) : null;
                            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                            if (drop != null)
                            {
                                RectTransform iconRt = UiKit.Rect("PresetIcon", s_content);
                                UiKit.Place(iconRt, x, y + 9f, 32f, 32f);
                                Image icon = iconRt.gameObject.AddComponent<Image>();
                                icon.sprite = drop.m_itemData.GetIcon();
                                icon.preserveAspect = true;
                                icon.raycastTarget = false;
                            }
                        }
                    }
                }
                // The note uses the recipe description's text template when it exists, otherwise
                // the station name's.
                if (has && LookPresets.HasColors(player, index))
                    UiKit.Place(UiKit.Text(s_content,
                                           gui.m_recipeDecription != null ? gui.m_recipeDecription : gui.m_craftingStationName,
                                           "+ colours", 11f, UiKit.Dim,
                                           TextAlignmentOptions.Left).rectTransform,
                                left + 22f + s_pieces.Length * 36f + 8f, y + 9f, 190f, 14f);
                // LOAD is disabled for empty presets; every action rebuilds the page so the row
                // shows the new state.
                AddButton(gui, "LOAD", left + 270f, y, 70f, !has, delegate
                {
                    LookPresets.Apply(player, index);
                    OpenForPiece(player, piece);
                });
                AddButton(gui, "SAVE", left + 346f, y, 70f, false, delegate
                {
                    LookPresets.Save(player, index);
                    OpenForPiece(player, piece);
                });
                if (has)
                    AddButton(gui, "X", left + 410f, y, 36f, false, delegate
                    {
                        LookPresets.Clear(player, index);
                        OpenForPiece(player, piece);
                    });
            }
        }

        /// <summary>
        /// A preset's name slot, editable once the preset exists; TypingGuard holds off
        /// movement and hotkeys while it has focus.
        /// </summary>
        private static void AddNameField(InventoryGui gui, float x, float y, float width, float height,
                                         string value, bool editable, Action<string> commit)
        {
            // The box is darker when editable, matching the preset cells.
            RectTransform rectTr = UiKit.Rect("PresetName", s_content);
            UiKit.Place(rectTr, x, y, width, height);
            Image box = rectTr.gameObject.AddComponent<Image>();
            box.color = new Color(0f, 0f, 0f, editable ? 0.35f : 0.15f);

            // A viewport inset 6 on each side, with a mask, clips long names inside the box.
            RectTransform view = UiKit.Rect("Viewport", rectTr);
            view.anchorMin = Vector2.zero;
            view.anchorMax = Vector2.one;
            view.offsetMin = new Vector2(6f, 0f);
            view.offsetMax = new Vector2(-6f, 0f);
            view.gameObject.AddComponent<RectMask2D>();
            TMP_Text textTr = UiKit.Text(view, gui.m_craftingStationName, value,
                                         15f, editable ? UiKit.Gold : UiKit.Dim, TextAlignmentOptions.Left);
            textTr.rectTransform.anchorMin = Vector2.zero;
            textTr.rectTransform.anchorMax = Vector2.one;
            textTr.rectTransform.offsetMin = textTr.rectTransform.offsetMax = Vector2.zero;

            // Names that cannot be edited stay a plain label.
            if (!editable) return;
            // The object is inactive while the input field is added and wired, then activated, so
            // its enable-time setup runs with viewport, text and graphic already set.
            rectTr.gameObject.SetActive(false);
            TMP_InputField input = rectTr.gameObject.AddComponent<TMP_InputField>();
            input.textViewport = view;
            input.textComponent = textTr;
            input.targetGraphic = box;
            input.lineType = TMP_InputField.LineType.SingleLine;
            // Up to 18 characters on one line; rich text is off so typed tags stay literal.
            input.characterLimit = 18;
            input.richText = false;
            input.text = value;
            // TypingGuard follows focus, and the name is committed when editing ends.
            input.onSelect.AddListener(delegate { TypingGuard.Begin(); });
            input.onDeselect.AddListener(delegate { TypingGuard.End(); });
            input.onEndEdit.AddListener(delegate(string v) { TypingGuard.End(); commit(v); });
            rectTr.gameObject.SetActive(true);
        }

        private static string PieceLabel(Transmog.Piece piece)
        {
            // Helmet and Shoulder get their own labels; other slots use their enum name in upper
            // case, e.g. Chest gives CHEST.
            switch (piece)
            {
                case Transmog.Piece.Helmet: return "HEAD";
                case Transmog.Piece.Shoulder: return "CAPE";
                default: return piece.ToString().ToUpperInvariant();
            }
        }

        private static void AddColorSection(InventoryGui gui, DyeTarget target,
                                            float ox, float columnWidth, float top)
        {
            // Column centre and inner width as in Open: with 488 wide, inner is 448.
            float cx = ox + columnWidth / 2f;
            float inner = columnWidth - 40f;
            // The divider copies a sprite found by name in the crafting panel.
            Image ruleTpl = UiKit.Named(gui.m_crafting, "BraidLineHorisontalMedium");
            UiKit.Divider(s_content, ruleTpl, cx, top, inner);
            UiKit.Place(UiKit.Text(s_content, gui.m_craftingStationName, "COLOR", 18f, UiKit.Gold,
                                   TextAlignmentOptions.Center).rectTransform, cx, top + 18f, inner, 24f);

            var zones = target.Zones.Invoke();
            int zoneCount = zones != null ? zones.Count : 1;
            // The selected zone survives rebuilds of the same target, but falls back to ALL for a
            // new target or when the zone count has dropped to it or below.
            if (!Equals(s_zoneKey, target.Key) || s_zone >= zoneCount) { s_zone = -1; s_zoneKey = target.Key; }
            bool zoned = zoneCount > 1;
            // Swatches sit under the header, 46 lower when a chip row is shown.
            float swatchTop = top + ColorHeader + (zoned ? ZoneRow : 0f);

            // Chip 0 is ALL and chip z + 1 is zone z; only zone chips have centre images.
            Image[] chipCentres = new Image[zoneCount];
            Button[] chipButtons = new Button[zoneCount + 1];
            Slider[] sliders = new Slider[3];
            Image previewImage = null;
            TMP_InputField hexInput = null;
            if (zoned)
            {
                const float chipSize = ColorRow, gap = 12f;
                // Chips and gaps are centred on the column: with 3 zones, 4 × 34 + 3 × 12 = 172
                // wide, and the first centre is at cx − 69.
                float span = (zoneCount + 1) * chipSize + zoneCount * gap;
                float chipX = cx - span / 2f + chipSize / 2f;
                float chipY = top + ColorHeader + 23f - 4f;
                Image ignored;
                chipButtons[0] = AddChip(gui, "ALL", chipX, chipY, chipSize, null, out ignored, OnZoneAll);
                for (int z = 0; z < zoneCount; z++)
                {
                    int zone = z;
                    chipButtons[z + 1] = AddChip(gui, "Zone " + (z + 1), chipX + (zone + 1) * (chipSize + gap), chipY,
                                                 chipSize, zones.Chips[z], out chipCentres[z],
                                                 delegate { OnZone(zone); });
                }
            }

            // Eight hue swatches, then black, white and grey: 11 in all, each column 448 / 11 ≈
            // 40.7 wide and each swatch 34 square.
            int swatchCount = s_hues.Length + 3;
            float colWidth = inner / swatchCount;
            float size = Mathf.Min(colWidth - 6f, ColorRow);
            float swatchY = swatchTop + 22f;
            for (int i = 0; i < swatchCount; i++)
            {
                float x = ox + Pad + colWidth / 2f + i * colWidth;
                Color colour;
                string name;
                if (i < s_hues.Length)
                {
                    colour = Color.HSVToRGB(s_hues[i].Hue, 0.75f, 0.85f);
                    name = s_hues[i].Name;
                }
                else if (i == s_hues.Length)
                {
                    colour = new Color(0.08f, 0.08f, 0.08f);
                    name = "Black";
                }
                else if (i == s_hues.Length + 1)
                {
                    colour = new Color(0.92f, 0.92f, 0.90f);
                    name = "White";
                }
                else
                {
                    colour = new Color(0.5f, 0.5f, 0.5f);
                    name = "Grey";
                }
                Color chosen = colour;
                // A swatch is a fixed target colour applied at once; it forgets the remembered
                // hue.
                AddSwatch(x, swatchY, size, colour, name, delegate
                {
                    s_lastHue = -1f;
                    ApplyChosen(DyeValue.Target(chosen));
                });
            }

            // Hue runs 0..360 on its slider; saturation and brightness run 0..100.
            string[] labels = { "Hue", "Saturation", "Brightness" };
            float[] ranges = { PreviewWidth, 100, 100 };
            float rowTop = swatchTop + SwatchRow;
            for (int i = 0; i < 3; i++)
            {
                float y = rowTop + 17f + i * ColorRow;
                UiKit.Place(UiKit.Text(s_content, gui.m_recipeDecription, labels[i], 16f, UiKit.Parchment,
                                       TextAlignmentOptions.Left).rectTransform, ox + Pad + 62f, y, 120f, 24f);
                // Only slider 0 gets the rainbow background; every move goes to OnSliderMoved.
                sliders[i] = AddPickerSlider(ox + Pad + 120f + (inner - 120f) / 2f, y, inner - 130f, ranges[i], i == 0, OnSliderMoved);
            }

            // The preview swatch, hex field and RESET sit 20 below the three slider rows.
            float previewTop = rowTop + 3 * ColorRow + Pad;
            RectTransform previewRt = UiKit.Rect("ColorPreview", s_content);
            UiKit.Place(previewRt, ox + Pad + 22f, previewTop, ColorRow, 26f);
            previewImage = previewRt.gameObject.AddComponent<Image>();
            previewImage.raycastTarget = false;
            Outline outline = previewRt.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
            outline.effectDistance = new Vector2(1.5f, -1.5f);
            hexInput = AddHexField(gui, ox + Pad + 22f + 96f, previewTop, 140f, 26f, OnHex);
            AddButton(gui, "RESET", ox + columnWidth - Pad - 60f, previewTop, 120f, false, OnResetColor);
            // Syncs sliders, preview, hex and chips with the stored dye before any input arrives.
            Refresh(true);

            return;

            // The local functions below capture this section's target, zones and controls, and the
            // callbacks wired above run them. Selected returns the chosen zone's stored dye, or
            // the first for ALL; the index is clamped, so a target holding a single value answers
            // for every zone.
            DyeValue Selected()
            {
                DyeValue[] values = target.Get();
                return s_zone >= 0 ? values[Mathf.Min(s_zone, values.Length - 1)] : values[0];
            }

            // Colour shown for the current dye: a target colour is used as is; otherwise the dye
            // shifts the chosen zone's chip, the only chip, or the base texture's dominant colour,
            // with HSV (0, 0.5, 0.5) when there is no texture.
            Color CurrentColor()
            {
                DyeValue value = Selected();
                if (value.IsTarget) return value.TargetColor;
                if (zones != null && s_zone >= 0 && s_zone < zones.Count)
                    return TextureDye.ShiftColor(zones.Chips[s_zone], value);
                if (zones != null && zones.Count == 1)
                    return TextureDye.ShiftColor(zones.Chips[0], value);
                Texture tex = target.BaseTexture();
                Vector3 dom = tex != null ? TextureDye.Dominant(tex) : new Vector3(0f, 0.5f, 0.5f);
                return TextureDye.ShiftColor(Color.HSVToRGB(dom.x, dom.y, dom.z), value);
            }

            // With moveSliders false the sliders stay where they were dragged; chip buttons are
            // disabled for the current selection, so ALL is disabled while s_zone is -1.
            void Refresh(bool moveSliders)
            {
                Color current = CurrentColor();
                Color.RGBToHSV(current, out float hue, out float saturation, out float brightness);
                // A near-grey colour has no meaningful hue; keeping the last slider hue stops the
                // hue handle from snapping to 0, e.g. when saturation is dragged to 0 at hue 216.
                if (saturation < 0.02f && s_lastHue >= 0f) hue = s_lastHue;
                if (moveSliders)
                {
                    sliders[0].SetValueWithoutNotify(hue * PreviewWidth);
                    sliders[1].SetValueWithoutNotify(saturation * 100f);
                    sliders[2].SetValueWithoutNotify(brightness * 100f);
                }
                if (previewImage != null) previewImage.color = current;
                // The hex text is not overwritten while it is being typed in.
                if (hexInput != null && !hexInput.isFocused)
                    hexInput.SetTextWithoutNotify("#" + ColorUtility.ToHtmlStringRGB(current));
                if (zoned)
                {
                    DyeValue[] values = target.Get();
                    for (int z = 0; z < zoneCount; z++)
                    {
                        // A single stored value paints every chip; zones past the stored values
                        // show the default dye.
                        DyeValue value = values.Length == 1 ? values[0]
                                       : z < values.Length ? values[z] : default(DyeValue);
                        chipCentres[z].color = TextureDye.ShiftColor(zones.Chips[z], value);
                    }
                    for (int b = 0; b <= zoneCount; b++) chipButtons[b].interactable = b - 1 != s_zone;
                }
            }

            // Flushes a queued drag first, so it cannot land after this choice and overwrite it.
            void ApplyChosen(DyeValue value)
            {
                FlushPending();
                ApplyDye(target, value, zoned, zoneCount);
                Refresh(true);
            }

            // Preview and hex update at once, while the dye itself is queued and applied later by
            // TickPending or the next flush; Refresh(false) then leaves the sliders under the
            // pointer.
            void OnSliderMoved()
            {
                var d = DyeValue.Target(Color.HSVToRGB(
                    sliders[0].value / PreviewWidth, sliders[1].value / 100f, sliders[2].value / 100f));
                s_lastHue = sliders[0].value / PreviewWidth;
                QueueDye(() => { ApplyDye(target, d, zoned, zoneCount); Refresh(false); });
                if (previewImage != null) previewImage.color = Color.HSVToRGB(
                    sliders[0].value / PreviewWidth, sliders[1].value / 100f, sliders[2].value / 100f);
                if (hexInput != null) hexInput.SetTextWithoutNotify(
                    "#" + ColorUtility.ToHtmlStringRGB(Color.HSVToRGB(
                    sliders[0].value / PreviewWidth, sliders[1].value / 100f, sliders[2].value / 100f)));
            }

            // Zone changes flush first, so a queued drag lands on the zone it was made for; the
            // preview then flashes the new selection.
            void OnZoneAll()
            {
                FlushPending();
                s_zone = -1;
                Refresh(true);
                target.Flash.Invoke(-1, zoneCount);
            }

            void OnZone(int zone)
            {
                FlushPending();
                s_zone = zone;
                Refresh(true);
                target.Flash.Invoke(zone, zoneCount);
            }

            // Valid hex is applied like a swatch; invalid text is replaced with the current
            // colour's hex.
            void OnHex(string value)
            {
                if (TryParseHex(value, out Color colour))
                {
                    s_lastHue = -1f;
                    ApplyChosen(DyeValue.Target(colour));
                }
                else Refresh(true);
            }

            // Reset writes the default dye: to every zone when ALL is selected on a zoned target,
            // otherwise through ApplyDye to the selected zone or the whole target.
            void OnResetColor()
            {
                FlushPending();
                if (zoned && s_zone < 0) target.SetAll(default);
                else ApplyDye(target, default, zoned, zoneCount);
                Refresh(true);
            }
        }

        /// <summary>
        /// Writes the whole target when no zone is selected or the target has one zone, otherwise
        /// only zone s_zone out of zoneCount; any zone flash stops first.
        /// </summary>
        private static void ApplyDye(DyeTarget target, DyeValue d, bool zoned, int zoneCount)
        {
            ZoneFlash.Stop();
            if (s_zone < 0 || !zoned) target.SetAll(d);
            else target.SetZone(s_zone, zoneCount, d);
        }

        /// <summary>
        /// The start time is set only when nothing was queued before.
        /// </summary>
        private static void QueueDye(Action apply)
        {
            if (s_pending == null) s_pendingSince = Time.unscaledTime;
            s_pending = apply;
        }

        /// <summary>
        /// The field is cleared before the call, so a flush made from inside the action finds
        /// nothing to run again.
        /// </summary>
        private static void FlushPending()
        {
            Action apply = s_pending;
            s_pending = null;
            if (apply != null)
            {
                s_lastApplied = Time.unscaledTime;
                apply();
            }
        }

        /// <summary>
        /// Limits drags to one apply per 0.2 s: a move 0.05 s after the last apply waits, while one
        /// 0.3 s after it is applied on this tick.
        /// </summary>
        private static void TickPending()
        {
            if (s_pending != null && Time.unscaledTime - s_lastApplied >= 0.2f) FlushPending();
        }

        /// <summary>
        /// Accepts text with or without a leading '#', e.g. "ff8800" becomes "#ff8800"; blank text
        /// fails and leaves white.
        /// </summary>
        private static bool TryParseHex(string text, out Color color)
        {
            color = Color.white;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string value = text.Trim();
            if (!value.StartsWith("#")) value = "#" + value;
            return ColorUtility.TryParseHtmlString(value, out color);
        }

        /// <summary>
        /// Builds a stock UI slider and recolours its parts by child object name; the range is
        /// 0..max with fractions allowed.
        /// </summary>
        private static Slider AddPickerSlider(float x, float y, float width, float max, bool rainbow, Action changed)
        {
            GameObject go = DefaultControls.CreateSlider(new DefaultControls.Resources());
            go.name = "PickerSlider";
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(s_content, false);
            UiKit.Place(rt, x, y, width, 18f);
            foreach (Image image in go.GetComponentsInChildren<Image>(true))
            {
                switch (image.gameObject.name)
                {
                    case "Background":
                        image.color = new Color(0f, 0f, 0f, 0.55f);
                        if (!rainbow) break;
                        // The gradient is made once: 256 pixels spanning hue 0..1 at fixed
                        // saturation and value, clamped at the ends.
                        if (s_hueTexture == null)
                        {
                            Texture2D texture = new Texture2D(256, 1, TextureFormat.RGBA32, false);
                            texture.wrapMode = TextureWrapMode.Clamp;
                            s_hueTexture = texture;
                            for (int i = 0; i < 256; i++)
                                s_hueTexture.SetPixel(i, 0, Color.HSVToRGB(i / 255f, 0.85f, 0.9f));
                            s_hueTexture.Apply();
                        }
                        if (s_hueSprite == null) s_hueSprite = Sprite.Create(s_hueTexture, new Rect(0, 0, 256, 1), new Vector2(0.5f, 0.5f));
                        image.sprite = s_hueSprite;
                        image.type = Image.Type.Simple;
                        image.color = Color.white;
                        break;
                    case "Fill":
                        // The rainbow slider's fill is transparent so the gradient shows along the
                        // whole track.
                        image.color = rainbow ? new Color(0f, 0f, 0f, 0f)
                                              : new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, 0.55f);
                        break;
                    case "Handle":
                        image.color = UiKit.Gold;
                        break;
                }
            }
            Slider slider = go.GetComponent<Slider>();
            slider.minValue = 0f;
            slider.maxValue = max;
            slider.wholeNumbers = false;
            // Refresh moves sliders with SetValueWithoutNotify, so only user drags reach this
            // listener and queue dye.
            slider.onValueChanged.AddListener(delegate { changed(); });
            return slider;
        }

        private static TMP_InputField AddHexField(InventoryGui gui, float x, float y, float width, float height,
                                                  Action<string> commit)
        {
            // Same structure as the name field: a masked viewport, centred text, and an input
            // added while the object is inactive.
            RectTransform rt = UiKit.Rect("HexField", s_content);
            UiKit.Place(rt, x, y, width, height);
            Image box = rt.gameObject.AddComponent<Image>();
            box.color = new Color(0f, 0f, 0f, 0.4f);

            RectTransform view = UiKit.Rect("Viewport", rt);
            view.anchorMin = Vector2.zero;
            view.anchorMax = Vector2.one;
            view.offsetMin = new Vector2(8f, 0f);
            view.offsetMax = new Vector2(-8f, 0f);
            view.gameObject.AddComponent<RectMask2D>();
            TMP_Text text = UiKit.Text(view, gui.m_craftingStationName, "", 16f, UiKit.Gold, TextAlignmentOptions.Center);
            text.rectTransform.anchorMin = Vector2.zero;
            text.rectTransform.anchorMax = Vector2.one;
            text.rectTransform.offsetMin = text.rectTransform.offsetMax = Vector2.zero;

            rt.gameObject.SetActive(false);
            TMP_InputField input = rt.gameObject.AddComponent<TMP_InputField>();
            input.textViewport = view;
            input.textComponent = text;
            input.targetGraphic = box;
            input.lineType = TMP_InputField.LineType.SingleLine;
            // Seven characters fit "#" plus six hex digits; the value is committed when editing
            // ends.
            input.characterLimit = 7;
            input.richText = false;
            input.onSelect.AddListener(delegate { TypingGuard.Begin(); });
            input.onDeselect.AddListener(delegate { TypingGuard.End(); });
            input.onEndEdit.AddListener(delegate(string v) { TypingGuard.End(); commit(v); });
            rt.gameObject.SetActive(true);
            return input;
        }

        /// <summary>
        /// A zone chip on InventoryGui's own tab button. With a colour it shows a ring of the
        /// zone's own colour around its current one; without one it shows its name.
        /// </summary>
        private static Button AddChip(InventoryGui gui, string name, float x, float y,
                                      float size, Color? original, out Image centre, Action onClick)
        {
            // Cloned from the craft tab to match its style; a fresh click event drops the
            // listeners copied with it.
            Button button = UnityEngine.Object.Instantiate(gui.m_tabCraft.gameObject, s_content)
                                              .GetComponent<Button>();
            button.gameObject.name = "Chip " + name;
            button.gameObject.SetActive(true);
            button.interactable = true;
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(delegate { onClick(); });
            // The chip is a square 6 larger than chipSize.
            UiKit.Place((RectTransform)button.transform, x, y, size + 6f, size + 6f);
            TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
            centre = null;
            if (original != null)
            {
                if (label != null) label.gameObject.SetActive(false);
                // An inset ring shows the zone's own colour; its centre shows the zone's current colour.
                RectTransform ring = UiKit.Rect("Ring", button.transform);
                ring.anchorMin = Vector2.zero;
                ring.anchorMax = Vector2.one;
                ring.offsetMin = new Vector2(4f, 4f);
                ring.offsetMax = new Vector2(-4f, -4f);
                Image ringImage = ring.gameObject.AddComponent<Image>();
                ringImage.color = original.Value;
                ringImage.raycastTarget = false;
                RectTransform fill = UiKit.Rect("Now", ring);
                fill.anchorMin = Vector2.zero;
                fill.anchorMax = Vector2.one;
                fill.offsetMin = new Vector2(8f, 8f);
                fill.offsetMax = new Vector2(-8f, -8f);
                centre = fill.gameObject.AddComponent<Image>();
                // Starts at the zone's own colour; Refresh then sets the current one.
                centre.color = original.Value;
                centre.raycastTarget = false;
            }
            else if (label != null)
            {
                // Auto-sizes between 8 and 13 so the name fits the small chip.
                label.text = name;
                label.enableAutoSizing = true;
                label.fontSizeMin = 8f;
                label.fontSizeMax = 13f;
            }
            return button;
        }

        private static void AddGlowSection(InventoryGui gui, Player player, ItemDrop.ItemData weapon,
                                           float ox, float columnWidth, float top, bool shine = false)
        {
            // Same header layout as the colour section.
            float cx = ox + columnWidth / 2f;
            float inner = columnWidth - 40f;
            Image ruleTpl = UiKit.Named(gui.m_crafting, "BraidLineHorisontalMedium");
            UiKit.Divider(s_content, ruleTpl, cx, top, inner);
            UiKit.Place(UiKit.Text(s_content, gui.m_craftingStationName, shine ? "SHINE" : "GLOW", 18f,
                                   UiKit.Gold, TextAlignmentOptions.Center).rectTransform,
                        cx, top + 18f, inner, 24f);

            // Eight hue swatches plus white: columns 448 / 9 ≈ 49.8 wide, swatches 34 square.
            int swatchCount = s_hues.Length + 1;
            float colWidth = inner / swatchCount;
            float size = Mathf.Min(colWidth - 6f, ColorRow);
            float swatchY = top + ColorHeader + 22f;
            for (int i = 0; i < swatchCount; i++)
            {
                float x = ox + Pad + colWidth / 2f + i * colWidth;
                if (i < s_hues.Length)
                {
                    // The hue is stored in whole degrees, e.g. Teal 0.48 × 360 = 172.8 becomes
                    // 173.
                    int hue = Mathf.RoundToInt(s_hues[i].Hue * 360f);
                    AddSwatch(x, swatchY, size, Color.HSVToRGB(s_hues[i].Hue, 0.85f, 1f), s_hues[i].Name,
                              delegate
                              {
                                  SetEffect(player, weapon, shine, new GlowValue { IsSet = true, Hue = hue });
                              });
                }
                else
                    AddSwatch(x, swatchY, size, new Color(0.95f, 0.95f, 0.95f), "White",
                              delegate { SetEffect(player, weapon, shine, new GlowValue { IsSet = true, White = true }); });
            }
            // RESET writes the default value and sits 94 below the section top.
            AddButton(gui, "RESET", ox + columnWidth - Pad - 60f, top + ColorHeader + SwatchRow + Pad, 120f,
                      false, delegate { SetEffect(player, weapon, shine, default); });
        }

        /// <summary>One method so the Shine section mirrors the Glow one's behaviour exactly.</summary>
        private static void SetEffect(Player player, ItemDrop.ItemData weapon, bool shine, GlowValue value)
        {
            if (shine) Glow.SetShine(player, weapon, value);
            else Glow.Set(player, weapon, value);
        }

        private static void Nudge(ref DyeValue d, int channel, int delta)
        {
            if (channel == 0) d.Hue += delta;
            else if (channel == 1) d.Saturation += delta;
            else d.Brightness += delta;
        }

        /// <summary>Hue turns, so the nearest way round: base at 0.95 to 0.02 is a nudge, not a sweep.</summary>
        private static DyeValue TowardsHue(DyeTarget target, ZoneSet zones, int zone, float targetHue)
        {
            float baseHue, baseSaturation;
            if (zones != null && zone >= 0 && zone < zones.Count)
            {
                Color.RGBToHSV(zones.Chips[zone], out baseHue, out baseSaturation, out _);
            }
            else
            {
                Texture tex = target.BaseTexture();
                Vector3 dom = tex != null ? TextureDye.Dominant(tex) : new Vector3(0f, 0.5f, 0.5f);
                baseHue = dom.x;
                baseSaturation = dom.y;
            }
            float diff = targetHue - baseHue;
            diff -= Mathf.Round(diff);
            return new DyeValue
            {
                Hue = Mathf.RoundToInt(diff * PreviewWidth),
                Saturation = baseSaturation < 0.3f ? 50 : 10,
            };
        }

        /// <summary>
        /// The button tints the swatch's own colour: 0.9 when idle, 1 when highlighted, 0.7 when
        /// pressed.
        /// </summary>
        private static void AddSwatch(float x, float y, float size, Color color, string name, Action onClick)
        {
            RectTransform swatch = UiKit.Rect("Swatch" + name, s_content);
            UiKit.Place(swatch, x, y, size, size);
            Image image = swatch.gameObject.AddComponent<Image>();
            image.color = color;
            Outline outline = swatch.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
            outline.effectDistance = new Vector2(1.5f, -1.5f);
            Button button = swatch.gameObject.AddComponent<Button>();
            ColorBlock colours = button.colors;
            colours.highlightedColor = new Color(1f, 1f, 1f, 1f);
            colours.normalColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            colours.pressedColor = new Color(0.7f, 0.7f, 0.7f, 1f);
            button.colors = colours;
            button.targetGraphic = image;
            button.onClick.AddListener(delegate { onClick(); });
        }

        /// <summary>
        /// Creates the persistent hierarchy once per InventoryGui, inside the panel that holds the
        /// player inventory: blocker, menu, background and content, left inactive until Open.
        /// </summary>
        private static void Build(InventoryGui gui)
        {
            s_gui = gui;
            RectTransform panel = (RectTransform)gui.m_player.parent;
            s_blocker = UiKit.Rect("BraneNoSkinMenu", panel);
            s_blocker.anchorMin = Vector2.zero;
            s_blocker.anchorMax = Vector2.one;
            s_blocker.offsetMin = s_blocker.offsetMax = Vector2.zero;
            // Stretched over the panel, the blocker's image dims it by 35% and catches clicks
            // around the menu.
            s_blocker.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);

            s_menu = UiKit.Rect("Menu", s_blocker);
            s_menu.anchorMin = s_menu.anchorMax = new Vector2(0.5f, 0.5f);
            s_menu.pivot = new Vector2(0.5f, 0.5f);
            s_menu.gameObject.AddComponent<ClickSink>();

            Image darken = UiKit.Named(gui.m_crafting, "Darken");
            // Copies the crafting panel's darken and background images when they exist; a board
            // without a sprite gets the fallback colour.
            if (darken != null) UiKit.Fill(s_menu, "Darken", darken, 24f);
            Image board = UiKit.Fill(s_menu, "Board", UiKit.Named(gui.m_crafting, "Bkg"), 0f);
            if (board.sprite == null) board.color = UiKit.PanelFallback;
            // The board takes raycasts, so clicks on empty parts of the menu hit the menu.
            board.raycastTarget = true;

            s_content = UiKit.Rect("Content", s_menu);
            s_content.anchorMin = Vector2.zero;
            s_content.anchorMax = Vector2.one;
            s_content.offsetMin = s_content.offsetMax = Vector2.zero;
            s_blocker.gameObject.SetActive(false);
        }

        /// <summary>A button cloned from InventoryGui's own craft tab.</summary>
        private static void AddButton(InventoryGui gui, string label, float x, float y, float width,
                                      bool selected, Action onClick)
        {
            // A selected button is non-interactable, which is how the current tab and the current
            // choice are marked.
            Button button = UnityEngine.Object.Instantiate(gui.m_tabCraft.gameObject, s_content)
                                              .GetComponent<Button>();
            button.gameObject.SetActive(true);
            button.interactable = !selected;
            // Replacing the click event drops the listeners copied from the craft tab.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(delegate { onClick(); });
            UiKit.Place((RectTransform)button.transform, x, y, width, ColorHeader);

            TMP_Text label0 = button.GetComponentInChildren<TMP_Text>(true);
            if (label0 != null)
            {
                label0.text = label;
                // Rich text is off so labels show literally; auto-size from 10 to 17 lets them fit
                // widths down to 36.
                label0.richText = false;
                label0.enableAutoSizing = true;
                label0.fontSizeMin = 10f;
                label0.fontSizeMax = 17f;
            }
        }

        /// <summary>A look cell cloned from InventoryGui's own grid element.</summary>
        private static void AddCell(InventoryGui gui, Sprite icon, string name, float x,
                                    float y, bool selected, Action onClick)
        {
            // A clone of the player grid element, so look cells look like inventory slots.
            GameObject cell = UnityEngine.Object.Instantiate(gui.m_playerGrid.m_elementPrefab, s_content);
            RectTransform rt = (RectTransform)cell.transform;
            // Uses the prefab's size when it is set, else 64, and scales the cell to 58 wide, e.g.
            // a 70-wide prefab gets 58 / 70 ≈ 0.83.
            Vector2 size = rt.sizeDelta.x > 1f ? rt.sizeDelta : new Vector2(Cell, Cell);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            // With a top-left anchor, y is negated so rows lay out downward.
            rt.anchoredPosition = new Vector2(x, -y);
            rt.localScale = Vector3.one * (58f / size.x);

            InventoryElement element = cell.GetComponent<InventoryElement>();
            element.m_icon.enabled = icon != null;
            element.m_icon.sprite = icon;
            if (icon == null)
            {
                // No icon: a red slash marks the hide cell.
                RectTransform slash = UiKit.Rect("HideSlash", cell.transform);
                slash.anchorMin = slash.anchorMax = new Vector2(0.5f, 0.5f);
                slash.pivot = new Vector2(0.5f, 0.5f);
                slash.sizeDelta = new Vector2(size.x * 1.05f, Mathf.Max(3f, size.x * 0.07f));
                slash.localRotation = Quaternion.Euler(0f, 0f, 45f);
                Image bar = slash.gameObject.AddComponent<Image>();
                bar.color = new Color(0.85f, 0.15f, 0.1f, 0.95f);
                bar.raycastTarget = false;
            }
            // The equipped marker shows the selected look; item badges that have no meaning for
            // looks are turned off.
            element.m_equiped.enabled = selected;
            element.m_amount.enabled = false;
            if (element.m_quality != null) element.m_quality.enabled = false;
            if (element.m_queued != null) element.m_queued.enabled = false;
            if (element.m_noteleport != null) element.m_noteleport.enabled = false;
            if (element.m_food != null) element.m_food.enabled = false;
            if (element.m_selected != null) element.m_selected.SetActive(false);
            element.m_durability.gameObject.SetActive(false);
            // The key-binding label is not wanted on look cells.
            TMP_Text binding = cell.transform.Find("binding")?.GetComponent<TMP_Text>();
            if (binding != null) binding.enabled = false;
            // The look's name shows as a tooltip.
            if (element.m_tooltip != null) element.m_tooltip.Set(name, "");

            // Clicks arrive through the grid element's input handler rather than a Button.
            UIInputHandler input = cell.GetComponentInChildren<UIInputHandler>();
            if (input != null) input.m_onLeftClick = delegate { onClick(); };
        }
    }
}
