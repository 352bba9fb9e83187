/*
 * Builds and runs an in-game editor window that sits next to the inventory panels and edits the
 * position, scale and row/column layout of the quickslot bars stored in config entries. Open
 * builds the window the first time, or again when the InventoryGui instance has changed, and then
 * Select loads the chosen bar into the sliders without firing their listeners. The slider and
 * button callbacks write straight into the selected bar's config entries and then refresh the
 * labels. Tick has to be called regularly so the window closes once the inventory is hidden.
 */
using System;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BraneNo.UI
{
    internal static class QuickslotBarEditor
    {
        /// <summary>
        /// One tab per bar, indexed in step with QuickslotBar.All. The tabs are filled only in
        /// Build, so Select relies on Build having run first.
        /// </summary>
        private static readonly Button[] s_tabs = new Button[3];
        /// <summary>
        /// The bar being edited. It is static, so it survives Close and is the bar shown again on
        /// the next Open.
        /// </summary>
        private static QuickslotBar s_bar = QuickslotBar.Quick;

        /// <summary>
        /// These are only the slider bounds set at build time. Select later narrows X to the screen
        /// half-width on each side and caps Y at the screen height, while Y's minimum stays 0.
        /// </summary>
        internal const float RangeX = 4000f;
        internal const float RangeY = 4000f;
        /// <summary>
        /// The size slider works in percent, so these give a range of 30 to 200.
        /// </summary>
        internal const float MinScale = 0.30f;
        internal const float MaxScale = 2f;

        private const float Width = 460f;
        private const float Height = 336f;

        private static InventoryGui s_gui;
        private static RectTransform s_window;
        private static Slider s_x;
        private static Slider s_y;
        private static TMP_Text s_xValue;
        private static TMP_Text s_yValue;
        private static Slider s_size;
        private static TMP_Text s_sizeValue;
        private static Button s_row;
        private static Button s_column;

        internal static bool IsOpen => s_window != null && s_window.gameObject.activeSelf;

        internal static void Open()
        {
            var gui = InventoryGui.instance;
            if (gui == null)
                return;
            // The Unity null check also catches a window that has been destroyed. A new
            // InventoryGui instance gets a fresh window under its own panels.
            if (s_gui != gui || s_window == null)
                Build(gui);

            Select(s_bar);
            // Moving the window to the last sibling draws it above the other children of the same
            // parent.
            s_window.SetAsLastSibling();
            s_window.gameObject.SetActive(true);
        }

        private static void Select(QuickslotBar bar)
        {
            s_bar = bar;
            // The selected bar's tab is disabled to mark it, and the other tabs stay clickable.
            for (int i = 0; i < s_tabs.Length; ++i)
                s_tabs[i].interactable = QuickslotBar.All[i] != bar;

            var screen = ScreenRect();
            // Both values are first parked at 0, inside every range, so narrowing the bounds
            // clamps nothing and no change is reported into the bar just selected.
            s_x.SetValueWithoutNotify(0f);
            s_y.SetValueWithoutNotify(0f);
            // A 1920×1080 root gives X from -960 to 960 and Y from 0 to 1080. Ceil rounds an odd
            // width up, so 1921 gives ±961.
            s_x.minValue = -Mathf.Ceil(screen.width / 2f);
            s_x.maxValue = Mathf.Ceil(screen.width / 2f);
            s_y.maxValue = Mathf.Ceil(screen.height);
            // A stored value outside the narrowed range is clamped only in the slider. The config
            // is left alone because no listener fires.
            s_x.SetValueWithoutNotify(s_bar.X.Value);
            s_y.SetValueWithoutNotify(s_bar.Y.Value);
            if (s_size != null)
                s_size.SetValueWithoutNotify(s_bar.Scale.Value * 100f);
            ShowValues();
            ShowOrientation();
        }

        private static Rect ScreenRect()
        {
            // The bounds come from the HUD root rect. When the HUD is missing, or its rect is
            // under 100 in either dimension, the code falls back to 1920×1080.
            var root = Hud.instance != null && Hud.instance.m_rootObject != null
                ? Hud.instance.m_rootObject.transform as RectTransform
                : null;
            var rect = root != null ? root.rect : new Rect(0, 0, 1920, 1080);
            return rect.width >= 100f && rect.height >= 100f ? rect : new Rect(0, 0, 1920, 1080);
        }

        private static void ShowOrientation()
        {
            // The active orientation's button is disabled. A vertical bar disables COLUMN and
            // leaves ROW clickable.
            s_row.interactable = s_bar.Vertical.Value;
            s_column.interactable = !s_bar.Vertical.Value;
        }

        internal static void Close()
        {
            if (s_window != null)
                s_window.gameObject.SetActive(false);
        }

        internal static void Tick()
        {
            // This closes the editor together with the inventory, so it never lingers over
            // gameplay.
            if (IsOpen && !InventoryGui.IsVisible())
                Close();
        }

        private static void ShowValues()
        {
            // The labels show the rounded config values rather than the slider values, so a value
            // clamped by the slider still shows its stored number.
            s_xValue.text = Mathf.RoundToInt(s_bar.X.Value).ToString();
            s_yValue.text = Mathf.RoundToInt(s_bar.Y.Value).ToString();
            if (s_sizeValue != null)
                s_sizeValue.text = Mathf.RoundToInt(s_bar.Scale.Value * 100f) + "%";
        }

        private static void Build(InventoryGui gui)
        {
            s_gui = gui;
            // Parenting to the player panel's parent places the window in the same hierarchy as
            // the inventory panels.
            var parent = (RectTransform)gui.m_player.parent;
            s_window = UiKit.Rect("BraneNoBarPosition", parent);
            // The window is anchored and pivoted at the top centre and hangs 60 units below the
            // top edge.
            s_window.anchorMin = s_window.anchorMax = new Vector2(0.5f, 1f);
            s_window.pivot = new Vector2(0.5f, 1f);
            s_window.sizeDelta = new Vector2(Width, Height);
            s_window.anchoredPosition = new Vector2(0f, -60f);

            // The scrim and background images are taken from the crafting panel's children named
            // Darken and Bkg. The scrim is added only when Darken exists.
            var scrim = UiKit.Named(gui.m_crafting, "Darken");
            if (scrim != null)
                UiKit.Fill(s_window, "Darken", scrim, 24f);

            var board = UiKit.Fill(s_window, "Board", UiKit.Named(gui.m_crafting, "Bkg"), 0f);
            // When no Bkg sprite was found, a plain panel colour is used instead.
            if (board.sprite == null)
                board.color = UiKit.PanelFallback;
            // Making the board a raycast target lets it catch pointer events across the whole
            // window.
            board.raycastTarget = true;

            UiKit.Place(UiKit.Text(s_window, gui.m_craftingStationName, "HUD BARS", 22,
                UiKit.Gold, TextAlignmentOptions.Center).rectTransform, 230f, 28f, 420f, 30f);
            for (int i = 0; i < s_tabs.Length; ++i)
            {
                var bar = QuickslotBar.All[i];
                // The tabs land at x = 90, 230 and 370, centred under the title at 230. Each
                // lambda captures its own loop-local bar.
                s_tabs[i] = AddButton(gui, bar.Name.ToUpperInvariant(),
                    230f + (i - 1) * 140f, 66f, 130f, () => Select(bar));
            }

            // Each slider change is rounded, written to the selected bar's config entry, and then
            // the labels are refreshed.
            s_x = AddSlider(gui, "Left / right", 116f, -RangeX, RangeX, out s_xValue,
                value => { s_bar.X.Value = Mathf.Round(value); ShowValues(); });
            s_y = AddSlider(gui, "Up / down", 158f, 0f, RangeY, out s_yValue,
                value => { s_bar.Y.Value = Mathf.Round(value); ShowValues(); });
            // The size slider maps percent to scale, so a value of 75 stores 0.75.
            s_size = AddSlider(gui, "Size", 200f, MinScale * 100f, MaxScale * 100f, out s_sizeValue,
                value => { s_bar.Scale.Value = Mathf.Round(value) / 100f; ShowValues(); });

            UiKit.Place(UiKit.Text(s_window, gui.m_recipeDecription, "Layout", 16,
                UiKit.Parchment, TextAlignmentOptions.Left).rectTransform, 85f, 242f, 120f, 24f);
            s_row = AddButton(gui, "ROW", 225f, 242f, 120f,
                () => { s_bar.Vertical.Value = false; ShowOrientation(); });
            s_column = AddButton(gui, "COLUMN", 355f, 242f, 120f,
                () => { s_bar.Vertical.Value = true; ShowOrientation(); });

            // X, Y and Scale go back to their config defaults, but the layout is always set to
            // row. The sliders are then resynced without notifying so that no listener writes
            // again. The float casts expect float-typed entries.
            AddButton(gui, "RESET", 150f, 300f, 130f, () =>
            {
                s_bar.X.Value = (float)s_bar.X.DefaultValue;
                s_bar.Y.Value = (float)s_bar.Y.DefaultValue;
                s_bar.Scale.Value = (float)s_bar.Scale.DefaultValue;
                s_bar.Vertical.Value = false;
                ShowOrientation();
                s_x.SetValueWithoutNotify(s_bar.X.Value);
                s_y.SetValueWithoutNotify(s_bar.Y.Value);
                s_size.SetValueWithoutNotify(s_bar.Scale.Value * 100f);
                ShowValues();
            });
            AddButton(gui, "DONE", 310f, 300f, 130f, Close);
            // The window is built hidden, and Open is what shows it.
            s_window.gameObject.SetActive(false);
        }

        private static Slider AddSlider(InventoryGui gui, string label, float y,
            float min, float max, out TMP_Text value, Action<float> changed)
        {
            UiKit.Place(UiKit.Text(s_window, gui.m_recipeDecription, label, 16,
                UiKit.Parchment, TextAlignmentOptions.Left).rectTransform, 85f, y, 120f, 24f);
            // Passing empty Resources creates a slider with no sprites, so it is tinted by name
            // below.
            var control = DefaultControls.CreateSlider(new DefaultControls.Resources());
            control.name = "Slider " + label;
            var transform = (RectTransform)control.transform;
            transform.SetParent(s_window, false);
            UiKit.Place(transform, 265f, y, 220f, 18f);

            // The child names are the ones DefaultControls gives its slider parts. Parts with
            // other names keep their colours.
            foreach (var image in control.GetComponentsInChildren<Image>(true))
            {
                switch (image.gameObject.name)
                {
                case "Background":
                    image.color = new Color(0f, 0f, 0f, 0.55f);
                    break;
                case "Fill":
                    image.color = new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, 0.65f);
                    break;
                case "Handle":
                    image.color = UiKit.Gold;
                    break;
                }
            }

            var slider = control.GetComponent<Slider>();
            slider.minValue = min;
            slider.maxValue = max;
            // Whole numbers make the slider step in units of 1, which matches the rounding done in
            // the listeners.
            slider.wholeNumbers = true;
            slider.onValueChanged.AddListener(v => changed(v));
            // The value readout is right-aligned at x 410, to the right of the slider.
            value = UiKit.Text(s_window, gui.m_recipeDecription, "", 16, UiKit.Gold, TextAlignmentOptions.Right);
            UiKit.Place(value.rectTransform, 410f, y, 60f, 24f);
            return slider;
        }

        private static Button AddButton(InventoryGui gui, string label,
            float x, float y, float width, Action onClick)
        {
            // Cloning the crafting tab reuses its look. Replacing onClick with a new event drops
            // any listeners the clone carried over.
            var button = UnityEngine.Object.Instantiate(gui.m_tabCraft.gameObject, s_window)
                .GetComponent<Button>();
            button.gameObject.SetActive(true);
            button.interactable = true;
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => onClick());
            UiKit.Place((RectTransform)button.transform, x, y, width, 30f);
            var text = button.GetComponentInChildren<TMP_Text>(true);
            if (text != null)
            {
                text.text = label;
                // Auto-sizing between 10 and 17 lets longer labels such as COLUMN fit the
                // 30-unit-high button.
                text.enableAutoSizing = true;
                text.fontSizeMin = 10;
                text.fontSizeMax = 17;
            }
            return button;
        }
    }
}
