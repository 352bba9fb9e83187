/*
 * Builds a settings window, once per InventoryGui instance, beside the inventory's player panel.
 * It has five +/- rows that step integer BepInEx config entries and one text field per custom slot
 * that writes a prefab list string. Open rebuilds only when the GUI instance changed or the window
 * is gone, then refreshes the numbers and shows the window; Close hides it, calls
 * InventoryHider.Restore and ends typing mode. Tick is meant to run every frame: it closes the
 * window once the inventory is no longer visible and, at most twice a second, rewrites the label
 * under each custom field from Core.Topology.
 */
using System;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BraneNo.UI;

/// <summary>User-configurable slot counts with +/- rows, plus a prefab list for each custom slot,
/// in a small window over the inventory. Values persist to the BepInEx config.</summary>
internal static class SlotSettings
{
    /// <summary>
    /// Window size in pixels; Height also places the DONE button 32 px above the bottom edge.
    /// </summary>
    private const float Width = 470f;
    private const float Height = 800f;

    /// <summary>
    /// One value label per +/- row, indexed like Entry; the length 5 matches the five row names in
    /// Build and the cases in Entry.
    /// </summary>
    private static readonly TMP_Text[] s_values = new TMP_Text[5];
    /// <summary>
    /// One resolved-name label per custom slot; Tick maps index i to GearSlot.Custom1 + i, so the
    /// count follows Topology.CustomSlotCount.
    /// </summary>
    private static readonly TMP_Text[] s_customNames = new TMP_Text[Core.Topology.CustomSlotCount];
    /// <summary>
    /// The InventoryGui the window was built against; a different instance makes Open build a new
    /// window.
    /// </summary>
    private static InventoryGui s_gui;
    private static RectTransform s_window;
    /// <summary>
    /// Unscaled time at which Tick next refreshes the custom-slot labels; it starts at zero, so the
    /// first Tick with the window open refreshes at once.
    /// </summary>
    private static float s_nextRefresh;

    /// <summary>
    /// A built but hidden window counts as closed, and Unity's overloaded null check also treats a
    /// destroyed window as closed.
    /// </summary>
    internal static bool IsOpen => s_window != null && s_window.gameObject.activeSelf;

    internal static void Open()
    {
        InventoryGui gui = InventoryGui.instance;
        if (gui == null)
            return;
        // Building is skipped while the same GUI and window survive, so fields and listeners
        // persist between openings.
        if (s_gui != gui || s_window == null)
            Build(gui);
        // Re-reads the config so values changed elsewhere show up before the window appears.
        Refresh();
        // Moving the window to the end of its parent's children draws it over the inventory
        // panels.
        s_window.SetAsLastSibling();
        s_window.gameObject.SetActive(true);
        // Close undoes this through InventoryHider.Restore.
        InventoryHider.Hide(s_window, new[] { "BraneNoPanel" });
    }

    internal static void Close()
    {
        if (s_window != null)
            s_window.gameObject.SetActive(false);
        // Restore runs even when the window was never built.
        InventoryHider.Restore();
        // Ends typing mode so ZInput queries stop reporting false if the window closes while a
        // field has focus.
        TypingGuard.End();
    }

    internal static void Tick()
    {
        if (!IsOpen)
            return;
        // Closes the window when the inventory has been dismissed by other means, so it does not
        // linger on its own.
        if (!InventoryGui.IsVisible())
        {
            Close();
            return;
        }
        if (Time.unscaledTime >= s_nextRefresh)
        {
            // Throttles the label refresh to twice a second.
            s_nextRefresh = Time.unscaledTime + 0.5f;
            for (int i = 0; i < s_customNames.Length; i++)
            {
                Core.GearSlot slot = Core.GearSlot.Custom1 + i;
                // A slot with no prefabs gets an empty label; otherwise the text comes from
                // Topology.CustomLabel with a null second argument.
                s_customNames[i].text = Core.Topology.CustomPrefabs(slot).Count == 0
                    ? ""
                    : Core.Topology.CustomLabel(slot, null);
            }
        }
    }

    /// <summary>
    /// Maps rows 0–3 as listed; every other index, including 4, falls to QuickslotCount.
    /// </summary>
    private static ConfigEntry<int> Entry(int row)
    {
        switch (row)
        {
            case 0: return Plugin.TrinketSlots;
            case 1: return Plugin.UtilitySlots;
            case 2: return Plugin.FoodSlots;
            case 3: return Plugin.MeadSlots;
            default: return Plugin.QuickslotCount;
        }
    }

    private static void Refresh()
    {
        for (int i = 0; i < s_values.Length; i++)
            s_values[i].text = Entry(i).Value.ToString();
    }

    /// <summary>
    /// Creates every widget once with UiKit.Place, whose x, y give an element's centre measured
    /// from the window's top-left with y downward. The window itself is anchored at the top-left of
    /// the player panel's parent, 20 px right and 60 px down.
    /// </summary>
    private static void Build(InventoryGui gui)
    {
        s_gui = gui;
        RectTransform root = (RectTransform)gui.m_player.parent;
        s_window = UiKit.Rect("BraneNoSlotSettings", root);
        s_window.anchorMin = s_window.anchorMax = new Vector2(0f, 1f);
        s_window.pivot = new Vector2(0f, 1f);
        s_window.sizeDelta = new Vector2(Width, Height);
        s_window.anchoredPosition = new Vector2(20f, -60f);

        // The darken layer is optional and extends 24 px past the window. The board is always
        // created and gets a flat fallback colour when no "Bkg" sprite is found.
        Image darken = UiKit.Named(gui.m_crafting, "Darken");
        if (darken != null)
            UiKit.Fill(s_window, "Darken", darken, 24f);
        Image board = UiKit.Fill(s_window, "Board", UiKit.Named(gui.m_crafting, "Bkg"), 0f);
        if (board.sprite == null)
            board.color = UiKit.PanelFallback;
        // A raycast target on the board stops clicks on empty window areas from reaching UI behind
        // it.
        board.raycastTarget = true;

        UiKit.Place(UiKit.Text(s_window, gui.m_craftingStationName, "SLOTS", 22f, UiKit.Gold,
            TextAlignmentOptions.Center).rectTransform, Width / 2f, 28f, 430f, 30f);

        string[] rows = { "Trinket slots", "Utility slots", "Food slots", "Mead slots", "Quickslots" };
        for (int i = 0; i < rows.Length; i++)
        {
            // Copies the loop variable so each lambda steps its own row.
            int row = i;
            // Rows start at 78 and are 40 px apart, so row 4 sits at y = 238. Columns are centred
            // at 110 for the label, 290 for "-", 345 for the value and 400 for "+".
            float y = 78f + i * 40f;
            UiKit.Place(UiKit.Text(s_window, gui.m_recipeDecription, rows[i], 16f, UiKit.Parchment,
                TextAlignmentOptions.Left).rectTransform, 200f - 90f, y, 170f, 24f);
            AddButton(gui, "-", 200f + 90f, y, 40f, () => Step(row, -1));
            s_values[i] = UiKit.Text(s_window, gui.m_recipeDecription, "", 18f, UiKit.Gold, TextAlignmentOptions.Center);
            UiKit.Place(s_values[i].rectTransform, 200f + 145f, y, 50f, 26f);
            AddButton(gui, "+", 200f + 200f, y, 40f, () => Step(row, +1));
        }

        UiKit.Place(UiKit.Text(s_window, gui.m_craftingStationName, "CUSTOM SLOTS", 18f, UiKit.Gold,
            TextAlignmentOptions.Center).rectTransform, Width / 2f, 300f, 430f, 24f);
        UiKit.Place(UiKit.Text(s_window, gui.m_recipeDecription,
            "Prefab names, comma separated (e.g. Wishbone,Demister). Empty = slot hidden.", 12f, UiKit.Dim,
            TextAlignmentOptions.Center).rectTransform, Width / 2f, 324f, 430f, 18f);
        for (int i = 0; i < s_customNames.Length; i++)
        {
            // Copies the loop variable so each commit writes its own slot's entry.
            int index = i;
            // Rows start at 360 and are 42 px apart; the field sits 8 px above the row line and
            // the resolved-name label 13 px below it.
            float y = 360f + i * 42f;
            UiKit.Place(UiKit.Text(s_window, gui.m_recipeDecription, "Slot " + (i + 1),
                16f, UiKit.Parchment, TextAlignmentOptions.Left).rectTransform, 90f - 28f, y - 8f, 70f, 22f);
            // The field starts with the current config string, and on end of edit the trimmed text
            // is written back to that slot's entry.
            AddField(gui, 280f, y - 8f, 300f, 28f, Plugin.CustomSlotPrefabs[i].Value,
                value => Plugin.CustomSlotPrefabs[index].Value = value.Trim());
            s_customNames[i] = UiKit.Text(s_window, gui.m_recipeDecription, "", 12f, UiKit.Dim,
                TextAlignmentOptions.Left);
            UiKit.Place(s_customNames[i].rectTransform, 280f, y + 13f, 300f, 14f);
        }

        AddButton(gui, "DONE", Width / 2f, Height - 32f, 130f, Close);
        // Built hidden; Open shows it after Refresh.
        s_window.gameObject.SetActive(false);
    }

    /// <summary>
    /// Bounds come from the entry's AcceptableValueRange when it has one, else 0 to 8. For example,
    /// a value of 8 stepped by +1 with no range stays 8.
    /// </summary>
    private static void Step(int row, int delta)
    {
        ConfigEntry<int> entry = Entry(row);
        var range = entry.Description.AcceptableValues as AcceptableValueRange<int>;
        int min = range != null ? range.MinValue : 0;
        int max = range != null ? range.MaxValue : 8;
        entry.Value = Mathf.Clamp(entry.Value + delta, min, max);
        Refresh();
    }

    private static Button AddButton(InventoryGui gui, string label, float x, float y, float width, Action onClick)
    {
        // Clones the craft tab so the button takes the game's styling; replacing onClick drops the
        // listeners the clone brought along.
        var clone = UnityEngine.Object.Instantiate(gui.m_tabCraft.gameObject, s_window);
        var button = clone.GetComponent<Button>();
        button.gameObject.SetActive(true);
        button.interactable = true;
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(() => onClick());
        UiKit.Place((RectTransform)button.transform, x, y, width, 30f);
        // Searching inactive children still finds a hidden label. Rich text is turned off so
        // labels show literally, and auto-sizing keeps the text between 10 and 17 points.
        TMP_Text text = button.GetComponentInChildren<TMP_Text>(true);
        if (text != null)
        {
            text.text = label;
            text.richText = false;
            text.enableAutoSizing = true;
            text.fontSizeMin = 10f;
            text.fontSizeMax = 17f;
        }
        return button;
    }

    private static void AddField(InventoryGui gui, float x, float y, float width, float height,
        string value, Action<string> commit)
    {
        // Builds a TMP input field by hand: a translucent black Image as target graphic, a
        // viewport inset 8 px per side whose RectMask2D clips the text, and a stretched text
        // child.
        RectTransform field = UiKit.Rect("Field", s_window);
        UiKit.Place(field, x, y, width, height);
        Image fieldImage = field.gameObject.AddComponent<Image>();
        fieldImage.color = new Color(0f, 0f, 0f, 0.4f);

        RectTransform viewport = UiKit.Rect("Viewport", field);
        viewport.anchorMin = Vector2.zero;
        viewport.anchorMax = Vector2.one;
        viewport.offsetMin = new Vector2(8f, 0f);
        viewport.offsetMax = new Vector2(-8f, 0f);
        viewport.gameObject.AddComponent<RectMask2D>();
        TMP_Text content = UiKit.Text(viewport, gui.m_craftingStationName, value, 16f, UiKit.Gold,
            TextAlignmentOptions.Left);
        content.rectTransform.anchorMin = Vector2.zero;
        content.rectTransform.anchorMax = Vector2.one;
        content.rectTransform.offsetMin = content.rectTransform.offsetMax = Vector2.zero;

        // Born inactive: TMP_InputField's Awake demands its text component, so it must wire up
        // before either is alive.
        field.gameObject.SetActive(false);
        TMP_InputField input = field.gameObject.AddComponent<TMP_InputField>();
        input.textViewport = viewport;
        input.textComponent = content;
        input.targetGraphic = fieldImage;
        input.lineType = TMP_InputField.LineType.SingleLine;
        input.characterLimit = 120;
        input.richText = false;
        input.text = value;
        // Selecting a field starts typing mode; deselect and end-of-edit end it, and only
        // end-of-edit commits the value.
        input.onSelect.AddListener(_ => TypingGuard.Begin());
        input.onDeselect.AddListener(_ => TypingGuard.End());
        input.onEndEdit.AddListener(v => { TypingGuard.End(); commit(v); });
        field.gameObject.SetActive(true);
    }
}
