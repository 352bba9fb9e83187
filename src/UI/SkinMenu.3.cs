using System;
using System.Collections.Generic;
using BraneNo.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BraneNo.UI;

using Piece = BraneNo.Core.Transmog.Piece;

/// <summary>
/// The transmog menu. It overlays the inventory and is built from the inventory panel's own assets and widgets: every button is a
/// copy of the crafting tab (m_tabCraft), the board is the crafting-panel backdrop, and the look cells are copies of the inventory
/// grid's element. The character being dressed is shown in the character window's own preview.
/// </summary>
internal static class SkinMenu
{
    internal static bool IsOpen =>
        blocker != null && blocker.gameObject.activeSelf;

    private const int Columns = 7;
    private const float Cell = 64f;
    private const float Pad = 20f;
    private const float PreviewWidth = 360f;
    private const float ColorRow = 34f;

    private const float ColorHeader = 30f;    // heading + tool row height
    private const float SwatchRow = 44f;      // colour bar height
    private const float MinHeight = 640f;
    private static InventoryGui gui;
    private static RectTransform blocker;

    // The panel is centred in the window, so it keeps its shape at any resolution.
    private static RectTransform menu;
    private static RectTransform content;
    private static Action revert;     // what taking the looks off means, shaped by what is open

    // Opens the menu on one armour piece. The first opening remembers the set's looks and dyes, so leaving without saving can put
    // them back.
    internal static void OpenForPiece(Player player, Piece piece)
    {
        // Only the first opening takes the snapshot. Picking a look or switching piece reopens the
        // menu while it is open, and a fresh snapshot then would capture half-made changes as the
        // state to go back to.
        if (!IsOpen)
        {
            // The snapshot covers the whole active set, not just this piece, so the piece buttons
            // can move between pieces under one undo.
            int set = GearholdState.ActiveSet(player);
            var looks0 = Transmog.ReadSetLooks(player, set);
            var dyes0 = Dye.ReadSet(player, set);
            revert = () =>
            {
                Transmog.WriteSetLooks(player, set, looks0);
                Dye.WriteSet(player, set, dyes0);
            };
        }

        string look = Transmog.GetLook(player, piece);
        List<GameObject> looks = Transmog.LooksFor(player, Transmog.TypeOf(piece), null);
        int maxLooks = 0;
        foreach (Piece p in s_pieces)
        {
            // The board is sized for whichever piece has the most looks, so its height stays the
            // same as the piece buttons switch pieces. The list already fetched is reused for the
            // current piece.
            maxLooks = Mathf.Max(maxLooks, p == piece
                ? looks.Count
                : Transmog.LooksFor(player, Transmog.TypeOf(p), null).Count);
        }
        Open("LOOKS & COLORS", look, looks, maxLooks, name =>
        {
            Transmog.SetLook(player, piece, name);
            // Reopening rebuilds the content so the newly chosen cell shows as selected. Because
            // the menu is open, the undo snapshot is kept.
            OpenForPiece(player, piece);
        }, player, piece);
    }

    internal static void OpenForWeapon(Player player, ItemDrop.ItemData weapon)
    {
        // Same rule as for pieces: the look and glow to restore are taken only on the first
        // opening.
        if (!IsOpen)
        {
            string look0 = Transmog.GetItemLook(weapon);
            GlowValue glow0 = Glow.Get(weapon);
            revert = () => { Transmog.SetItemLook(player, weapon, look0); Glow.Set(player, weapon, glow0); };
        }

        string look = Transmog.GetItemLook(weapon);
        var looks = Transmog.LooksFor(player, weapon.m_shared.m_itemType, weapon.m_shared.m_skillType);
        Open(Localization.instance.Localize(weapon.m_shared.m_name).ToUpperInvariant() + " LOOK", look, looks, looks.Count,
            name =>
            {
                Transmog.SetItemLook(player, weapon, name);
                OpenForWeapon(player, weapon);
            }, glowPlayer: player, glowWeapon: Glow.CanGlow(weapon) ? weapon : null);
    }

    // Close the menu. A save keeps what was put on; any other way out undoes it, by putting back what was on before the menu was
    // opened. The SAVE button passes save: true.
    internal static void Close(bool save = false)
    {
        // Clear the stored undo before running it, so a second Close has nothing left to undo.
        var undo = revert;
        revert = null;
        if (blocker != null)
        {
            blocker.gameObject.SetActive(false);
        }
        CharacterPreview.End();
        // Nothing is undone when saving, when no opening stored an undo, or when there is no local
        // player to apply it to.
        if (!save && undo != null && Player.m_localPlayer != null)
        {
            try { undo(); } catch (Exception ex) { Plugin.Log.LogWarning("Gearhold look menu: could not undo the unsaved changes: " + ex.Message); }
        }
    }

    internal static void Tick()
    {
        // If the inventory is closed some other way, the menu closes unsaved, so its changes are
        // undone.
        if (IsOpen && !InventoryGui.IsVisible())
        {
            Close();
        }
        if (IsOpen)
        {
            CharacterPreview.Tick();
        }
    }

    private static void Open(string title, string current, List<GameObject> looks, int maxLooks, Action<string> choose,
        Player dyePlayer = null, Piece? dyePiece = null, Player glowPlayer = null, ItemDrop.ItemData glowWeapon = null)
    {
        InventoryGui gui = InventoryGui.instance;
        if (gui == null)
        {
            return;
        }
        // Rebuild the frame when the inventory instance has changed, because the old blocker
        // belonged to the previous one.
        if (SkinMenu.gui != gui || blocker == null)
        {
            Build(gui);
        }

        // Destroy takes effect at the end of the frame. The old children stay until then, under
        // the new ones added below.
        for (int child = content.childCount - 1; child >= 0; child--)
        {
            UnityEngine.Object.Destroy(content.GetChild(child).gameObject);
        }

        bool dyes = dyePlayer != null && dyePiece.HasValue;

        // One extra cell for Hide, which always comes first.
        int total = looks.Count + 1;
        // Rows are counted from maxLooks, not from this list, so every piece gets the same height.
        // For example, 13 looks plus Hide is 14 cells, which makes 2 rows of 7.
        int rows = Mathf.Max(1, Mathf.CeilToInt((maxLooks + 1) / (float)Columns));

        // Two columns on one board: the preview on the left, the looks and colours on the right.
        float leftWidth = 380f;
        float rightWidth = 488f;
        // The width the right-hand controls span: 488 − 40 = 448.
        float rightLeft = rightWidth - 40f;
        // The middle of the right column: 380 + 244 = 624.
        float center = leftWidth + rightWidth / 2f;
        float width = leftWidth + rightWidth;
        float door = 70f;                     // the row of piece buttons, under the heading row
        // With dyes, the OWN LOOK row drops 40 below the row of piece buttons.
        float toolRow = dyes ? door + 40f : door;
        float headerY = toolRow + 24f;
        // For example, with dyes and 2 rows: 110 + 24 = 134, then 134 + 2 × 64 + 20 = 282, and +
        // 226 = 508. MinHeight then raises that to 640.
        float rowsHeight = headerY + rows * Cell + Pad;
        if (dyes)
        {
            rowsHeight += 226f;        // the colour bar, the three channels and the reset beneath them
        }
        bool glows = glowPlayer != null && glowWeapon != null;
        if (glows)
        {
            rowsHeight += 124f;        // the heading, the bar and the reset beneath them
        }

        float height = Mathf.Max(rowsHeight, MinHeight);
        menu.sizeDelta = new Vector2(width, height);

        AddButton(gui, "< BACK", door, ColorRow, 100f, false, () => Close());

        Place(UiKit.Text(content, gui.m_craftingStationName, title, 22f, UiKit.Gold, TextAlignmentOptions.Center).rectTransform, width / 2f, ColorRow, width - 300f, ColorHeader);

        // The character being dressed, in the character window's own preview camera (CharacterPreview).
        float viewY = 60f;
        float buttonY = height - Pad - 48f;
        float viewWidth = 190f;
        // The preview is centred between its top (60) and the top of the SAVE button, and is as
        // tall as that gap.
        CharacterPreview.CreateView(content, viewWidth, (viewY + buttonY) / 2f, 340f, buttonY - viewY);
        AddButton(gui, "SAVE", viewWidth, height - Pad - 18f, 200f, false, () => Close(save: true));

        if (dyes)
        {
            // Five pieces share 448, so each button slot is 89.6 wide, with 6 of it left as a gap.
            float duckWidth = rightLeft / s_pieces.Length;
            for (int piece = 0; piece < s_pieces.Length; piece++)
            {
                Piece target = s_pieces[piece];
                AddButton(gui, PieceLabel(target), leftWidth + Pad + duckWidth / 2f + piece * duckWidth, door, duckWidth - 6f, target == dyePiece.Value,
                    () => OpenForPiece(dyePlayer, target));
            }
        }

        // A null look means the piece's own look. That button is disabled while it is already in
        // use.
        AddButton(gui, "OWN LOOK", center, toolRow, rightLeft, current == null, () => choose(null));

        // Hide first, then every look the set knows.
        for (int index = 0; index < total; index++)
        {
            float x = leftWidth + Pad + Cell / 2f + (index % Columns) * Cell;
            float y = headerY + Cell / 2f + (index / Columns) * Cell;
            if (index == 0)
            {
                // "-" marks a hidden piece, as opposed to null, which means its own look.
                AddCell(gui, null, "Hide", x, y, current == "-", () => choose("-"));
            }
            else
            {
                GameObject prefab = looks[index - 1];
                ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData;
                AddCell(gui, item.GetIcon(), item.m_shared.m_name, x, y, prefab.name == current, () => choose(prefab.name));
            }
        }

        if (dyes)
        {
            AddColorSection(gui, dyePlayer, dyePiece.Value, leftWidth, rightWidth, headerY + rows * Cell + 10f);
        }
        if (glows)
        {
            AddGlowSection(gui, glowPlayer, glowWeapon, leftWidth, rightWidth, headerY + rows * Cell + 10f);
        }

        // Centred, and never bigger than the panel it lives on.
        Rect area = blocker.rect;
        // Shrink only, never enlarge, and never below 0.4. For example, a board 640 tall on a
        // blocker 500 tall gets scale 460/640 ≈ 0.72.
        float scale = Mathf.Min(1f, (area.width - 40f) / width, (area.height - 40f) / height);
        menu.localScale = Vector3.one * Mathf.Max(0.4f, scale);
        menu.anchoredPosition = Vector2.zero;

        // The blocker is drawn last so it sits above the inventory's other children.
        blocker.SetAsLastSibling();
        blocker.gameObject.SetActive(true);

        // Take the character window's preview over, so the changes show on the displayed character.
        CharacterPreview.Begin();
    }

    private static void Place(RectTransform rect, float x, float y, float width, float height)
    {
        UiKit.Place(rect, x, y, width, height);
    }

    private static string PieceLabel(Piece piece)
    {
        return piece switch
        {
            Piece.Helmet => "HEAD",
            Piece.Shoulder => "CAPE",
            _ => piece.ToString().ToUpperInvariant()
        };
    }

    // One row of colour tiles: a swatch per hue, then black, white and grey; below it the three channels, each nudged a step at a
    // time, and a reset.
    private static void AddColorSection(InventoryGui gui, Player player, Piece piece, float ox, float columnWidth, float top)
    {
        float center = ox + columnWidth / 2f;
        float width = columnWidth - 40f;
        Image braid = UiKit.Named(gui.m_crafting, "BraidLineHorisontalMedium");
        UiKit.Divider(content, braid, center, top, width);
        Place(UiKit.Text(content, gui.m_craftingStationName, "COLOR", 18f, UiKit.Gold, TextAlignmentOptions.Center).rectTransform, center, top + 18f, width, 24f);

        // What every colour control needs: the channel readouts, refreshed from the dye, and writing a dye back.
        TMP_Text[] values = new TMP_Text[3];
        void Refresh()
        {
            DyeValue dye = Dye.Get(player, piece);
            // Positive values get a "+"; negatives already carry "-", and zero shows no sign.
            values[0].text = (dye.Hue > 0 ? "+" : "") + dye.Hue + "°";
            values[1].text = (dye.Saturation > 0 ? "+" : "") + dye.Saturation + "%";
            values[2].text = (dye.Brightness > 0 ? "+" : "") + dye.Brightness + "%";
        }
        void Set(DyeValue dye)
        {
            Dye.Set(player, piece, dye);
            Refresh();
        }

        int tiles = s_hues.Length + 3;
        float tileWidth = width / tiles;
        // Eight hues plus black, white and grey make 11 tiles. 448/11 ≈ 40.7, so a tile is
        // min(34.7, 34) = 34.
        float tileSize = Mathf.Min(tileWidth - 6f, ColorRow);
        float tileY = top + ColorHeader + 22f;
        for (int n = 0; n < tiles; n++)
        {
            float x = ox + Pad + tileWidth / 2f + n * tileWidth;
            if (n < s_hues.Length)
            {
                float hue = s_hues[n].Item2;
                // The swatch shows the target hue, but clicking sets a hue offset computed from
                // the piece's texture.
                AddSwatch(x, tileY, tileSize, Color.HSVToRGB(hue, 0.75f, 0.85f), s_hues[n].Item1, () => Set(TowardsHue(player, piece, hue)));
            }
            else if (n == s_hues.Length)
            {
                AddSwatch(x, tileY, tileSize, new Color(0.08f, 0.08f, 0.08f), "Black",
                    () => Set(new DyeValue { Saturation = -60, Brightness = -70 }));
            }
            else if (n == s_hues.Length + 1)
            {
                AddSwatch(x, tileY, tileSize, new Color(0.92f, 0.92f, 0.9f), "White",
                    () => Set(new DyeValue { Saturation = -95, Brightness = 60 }));
            }
            else
            {
                AddSwatch(x, tileY, tileSize, new Color(0.5f, 0.5f, 0.5f), "Grey",
                    () => Set(new DyeValue { Saturation = -100 }));
            }
        }

        string[] labels = { "Color", "Intensity", "Brightness" };
        int[] steps = { 15, 10, 10 };
        float rows = top + ColorHeader + SwatchRow;
        for (int channel = 0; channel < 3; channel++)
        {
            // Copy the loop index, because a for-loop variable is shared by every closure made in
            // the loop.
            int c = channel;
            float y = rows + 17f + channel * ColorRow;
            Place(UiKit.Text(content, gui.m_recipeDecription, labels[channel], 16f, UiKit.Parchment, TextAlignmentOptions.Left).rectTransform, ox + Pad + 60f, y, 120f, 24f);

            // The dye is read again at each click, so a nudge builds on whatever a swatch or reset
            // set last.
            AddButton(gui, "-", ox + columnWidth - Pad - 150f, y, 40f, false, () => { DyeValue d = Dye.Get(player, piece); Nudge(ref d, c, -steps[c]); Set(d); });
            values[channel] = UiKit.Text(content, gui.m_recipeDecription, "", 16f, UiKit.Gold, TextAlignmentOptions.Center);
            Place(values[channel].rectTransform, ox + columnWidth - Pad - 90f, y, 70f, 24f);
            AddButton(gui, "+", ox + columnWidth - Pad - 30f, y, 40f, false, () => { DyeValue d = Dye.Get(player, piece); Nudge(ref d, c, steps[c]); Set(d); });
        }

        float resetY = rows + 102f + Pad;
        AddButton(gui, "RESET", ox + columnWidth - Pad - 60f, resetY, 120f, false, () => Set(default(DyeValue)));

        // Fill in the readouts once the labels exist. Refresh writes into all three.
        Refresh();
    }

    // The weapon's glow: one tile per hue and a white one, and a reset.
    private static void AddGlowSection(InventoryGui gui, Player player, ItemDrop.ItemData weapon, float ox, float columnWidth, float top)
    {
        float center = ox + columnWidth / 2f;
        float width = columnWidth - 40f;
        Image braid = UiKit.Named(gui.m_crafting, "BraidLineHorisontalMedium");
        UiKit.Divider(content, braid, center, top, width);
        Place(UiKit.Text(content, gui.m_craftingStationName, "GLOW", 18f, UiKit.Gold, TextAlignmentOptions.Center).rectTransform, center, top + 18f, width, 24f);

        int tiles = s_hues.Length + 1;      // every hue and the white end, in one line
        float tileWidth = width / tiles;
        float tileSize = Mathf.Min(tileWidth - 6f, ColorRow);
        float tileY = top + ColorHeader + 22f;
        for (int n = 0; n < tiles; n++)
        {
            float x = ox + Pad + tileWidth / 2f + n * tileWidth;
            if (n < s_hues.Length)
            {
                // Glow hue is stored in whole degrees. For example, Green at 0.33 × 360 = 118.8
                // becomes 119.
                int hue = Mathf.RoundToInt(s_hues[n].Item2 * 360f);
                AddSwatch(x, tileY, tileSize, Color.HSVToRGB(s_hues[n].Item2, 0.85f, 1f), s_hues[n].Item1,
                    () => { Glow.Set(player, weapon, new GlowValue { IsSet = true, Hue = hue }); });
            }
            else
            {
                AddSwatch(x, tileY, tileSize, new Color(0.95f, 0.95f, 0.95f), "White", () => Glow.Set(player, weapon, new GlowValue { IsSet = true, White = true }));
            }
        }

        AddButton(gui, "RESET", ox + columnWidth - Pad - 60f, top + ColorHeader + SwatchRow + Pad, 120f, false, () => Glow.Set(player, weapon, default(GlowValue)));
    }

    private static void Nudge(ref DyeValue d, int channel, int delta)
    {
        if (channel == 0)
        {
            d.Hue += delta;
        }
        else if (channel == 1)
        {
            d.Saturation += delta;
        }
        else
        {
            d.Brightness += delta;
        }
    }

    // The hue offset, in degrees, that moves this piece's dominant texture colour to `targetHue` by the shortest way round.
    private static DyeValue TowardsHue(Player player, Piece piece, float targetHue)
    {
        Texture texture = DyeRenderer.BaseTexture(player, piece);
        // With no texture, the piece is treated as hue 0 with mid saturation. A tile then sets its
        // own hue as the offset, with the smaller saturation boost.
        Vector3 from = texture != null ? TextureDye.Dominant(texture) : new Vector3(0f, 0.5f, 0.5f);
        float turn = targetHue - from.x;
        // Wrap the turn into about −0.5 to 0.5 of a circle. For example, Pink 0.89 from a dominant
        // hue of 0.1 gives 0.79, then 0.79 − 1 = −0.21, which is −76°.
        turn -= Mathf.Round(turn);
        return new DyeValue
        {
            Hue = Mathf.RoundToInt(turn * 360f),
            Brightness = 0,
            // A washed-out piece needs more saturation for the new hue to show.
            Saturation = from.y < 0.3f ? 50 : 10
        };
    }

    // One colour tile: a square of its own colour with an outline, so a black swatch has an edge, and the whole tile is a button.
    private static void AddSwatch(float x, float y, float size, Color color, string name, Action onClick)
    {
        RectTransform tile = UiKit.Rect("Swatch" + name, content);
        Place(tile, x, y, size, size);
        Image fill = tile.gameObject.AddComponent<Image>();
        fill.color = color;
        Outline edge = tile.gameObject.AddComponent<Outline>();
        edge.effectColor = new Color(0f, 0f, 0f, 0.9f);
        edge.effectDistance = new Vector2(1.5f, -1.5f);
        Button pick = tile.gameObject.AddComponent<Button>();
        ColorBlock colors = pick.colors;
        colors.highlightedColor = new Color(1f, 1f, 1f, 1f);
        colors.normalColor = new Color(0.9f, 0.9f, 0.9f, 1f);
        colors.pressedColor = new Color(0.7f, 0.7f, 0.7f, 1f);
        pick.colors = colors;
        pick.targetGraphic = fill;
        // Hue is rotated by an offset, so brightness is reset to 0 here and any earlier nudge to
        // it is discarded.
        pick.onClick.AddListener(() => onClick());
    }

    private static readonly Piece[] s_pieces = { Piece.Helmet, Piece.Chest, Piece.Legs, Piece.Shoulder, Piece.Shield };

    // The hues the colour and glow tiles offer, as a name and a position on the colour wheel.
    private static readonly (string, float)[] s_hues = {
        ("Red", 0f), ("Orange", 0.08f), ("Yellow", 0.15f), ("Green", 0.33f),
        ("Teal", 0.48f), ("Blue", 0.6f), ("Purple", 0.76f), ("Pink", 0.89f)
    };

    // Builds the menu's frame once per inventory: a dimming blocker over the inventory panel, the centred board and its content box.
    private static void Build(InventoryGui gui)
    {
        SkinMenu.gui = gui;

        // The blocker is a child of the panel that holds the player's grid, stretched over all of
        // it.
        RectTransform panel = (RectTransform)gui.m_player.parent;
        blocker = UiKit.Rect("BraneNoSkinMenu", panel);
        blocker.anchorMin = Vector2.zero;
        blocker.anchorMax = Vector2.one;
        blocker.offsetMin = blocker.offsetMax = Vector2.zero;

        blocker.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);

        menu = UiKit.Rect("Menu", blocker);
        menu.anchorMin = menu.anchorMax = new Vector2(0.5f, 0.5f);
        menu.pivot = new Vector2(0.5f, 0.5f);

        // The menu owns the clicks that land on it, so none punch through to what is behind it.
        menu.gameObject.AddComponent<ClickSink>();

        // The crafting panel's own furniture: its darkening where it has one, and its backdrop always.
        Image channel = UiKit.Named(gui.m_crafting, "Darken");
        if (channel != null)
        {
            UiKit.Fill(menu, "Darken", channel, 24f);
        }
        Image plank = UiKit.Fill(menu, "Board", UiKit.Named(gui.m_crafting, "Bkg"), 0f);
        if (plank.sprite == null)
        {
            plank.color = UiKit.PanelFallback;
        }
        // This makes clicks on the board stop at the board.
        plank.raycastTarget = true;   // the board is opaque where it shows, like the panel it is copied from

        // Everything in it sits in a box the size of the panel.
        content = UiKit.Rect("Content", menu);
        content.anchorMin = Vector2.zero;
        content.anchorMax = Vector2.one;
        content.offsetMin = content.offsetMax = Vector2.zero;

        // The frame is built hidden. Open shows it only after the content is filled.
        blocker.gameObject.SetActive(false);
    }

    // A button copied from the crafting panel's tab, so it has the game's backdrop and lettering.
    private static void AddButton(InventoryGui gui, string label, float x, float y, float width, bool selected, Action onClick)
    {
        Button original = gui.m_tabCraft;
        // Each button is a fresh copy of the crafting tab. It is shown even if the tab itself is
        // hidden.
        GameObject copied = UnityEngine.Object.Instantiate(original.gameObject, content);
        Button item = copied.GetComponent<Button>();
        copied.SetActive(true);
        // The selected choice is disabled, which is how it shows as current.
        item.interactable = !selected;
        // A new event drops whatever handlers the copy brought from the tab, so a click runs only
        // this action.
        item.onClick = new Button.ButtonClickedEvent();
        item.onClick.AddListener(() => onClick());

        Place((RectTransform)item.transform, x, y, width, ColorHeader);

        // A longer label shrinks until it fits rather than running off the button.
        TMP_Text text = item.GetComponentInChildren<TMP_Text>(true);
        if (text != null)
        {
            text.text = label;
            text.richText = false;
            text.enableAutoSizing = true;
            text.fontSizeMin = 10f;
            text.fontSizeMax = 17f;
        }
    }

    // A cell of the inventory grid, built from the game's own element prefab, so a look looks like the item itself.
    private static void AddCell(InventoryGui gui, Sprite icon, string name, float x, float y, bool selected, Action onClick)
    {
        GameObject copy = UnityEngine.Object.Instantiate(gui.m_playerGrid.m_elementPrefab, content);
        RectTransform rect = (RectTransform)copy.transform;
        // If the prefab gives no usable width, the cell size stands in for it.
        Vector2 native = rect.sizeDelta.x > 1f ? rect.sizeDelta : new Vector2(Cell, Cell);
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        // Anchored at the top-left with y growing downward, so the layout's y is negated.
        rect.anchoredPosition = new Vector2(x, -y);
        // Scaled so each cell fills its slot less a 6 gap. For example, a native width of 58 gives
        // scale 1.
        rect.localScale = Vector3.one * ((Cell - 6f) / native.x);

        InventoryElement element = copy.GetComponent<InventoryElement>();
        element.m_icon.enabled = icon != null;
        element.m_icon.sprite = icon;

        // A cell with no picture (Hide) gets a red slash across it.
        if (icon == null)
        {
            RectTransform slash = UiKit.Rect("HideSlash", copy.transform);
            // Sized in the cell's native frame, so it comes out right under the cell's own scale.
            slash.anchorMin = slash.anchorMax = new Vector2(0.5f, 0.5f);
            slash.pivot = new Vector2(0.5f, 0.5f);
            // The bar runs just past the cell's width and is at least 3 thick.
            slash.sizeDelta = new Vector2(native.x * 1.05f, Mathf.Max(3f, native.x * 0.07f));
            slash.localRotation = Quaternion.Euler(0f, 0f, 45f);
            Image bar = slash.gameObject.AddComponent<Image>();
            bar.color = new Color(0.85f, 0.15f, 0.1f, 0.95f);
            // The slash must not catch clicks meant for the cell.
            bar.raycastTarget = false;
        }
        element.m_equiped.enabled = selected;

        // The prefab is an item's own cell, with its quality, stack and the like; a look has none of that, so it is all switched off.
        element.m_amount.enabled = false;
        if (element.m_quality != null)
        {
            element.m_quality.enabled = false;
        }
        if (element.m_queued != null)
        {
            element.m_queued.enabled = false;
        }
        if (element.m_noteleport != null)
        {
            element.m_noteleport.enabled = false;
        }
        if (element.m_food != null)
        {
            element.m_food.enabled = false;
        }
        if (element.m_selected != null)
        {
            element.m_selected.SetActive(false);
        }
        // The durability bar is reached without a null check, unlike the optional parts above.
        element.m_durability.gameObject.SetActive(false);
        TMP_Text binding = copy.transform.Find("binding")?.GetComponent<TMP_Text>();
        if (binding != null)
        {
            binding.enabled = false;
        }
        if (element.m_tooltip != null)
        {
            element.m_tooltip.Set(name, "", null, default);
        }
        UIInputHandler handler = copy.GetComponentInChildren<UIInputHandler>();
        if (handler != null)
        {
            // Cells are picked through the element's own left-click handler, not through a Button.
            // A copy without a handler does nothing when clicked.
            handler.m_onLeftClick = _ => onClick();
        }
    }
}
