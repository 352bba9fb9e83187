/*
 * Draws three extra rows of hotbar-style cells on the HUD, one per slot range, each showing the
 * items in its slots. TickAll drives every bar. A bar builds its cells from the vanilla hotbar's
 * element prefab on first use or when the Hud changes. Refresh then positions and fills only the
 * occupied cells, using the bar's config entries for position, scale and orientation. Cells and
 * labels are created once in Build and afterwards only moved, filled and switched on or off. An
 * exception disables only the bar that threw it, until restart.
 */
using System;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BraneNo.Core;
using BraneNo.Patches;

namespace BraneNo.UI
{
// The quickslot rows, one per slot type, drawn beside the game's own hotbar.
//
// Each cell here is a copy of the vanilla hotbar's element prefab.
internal sealed class QuickslotBar
{
    /// <summary>
    /// Height of the key label strip drawn above each cell. It is added to the bar's height, and in
    /// vertical layout to the per-cell stride.
    /// </summary>
    const float KeyHeight = 20f;

    internal readonly string Name;
    /// <summary>
    /// Slot of the first cell. Cell i shows slot m_first + i, so a bar's slots must be consecutive
    /// in GearSlot.
    /// </summary>
    private readonly GearSlot m_first;
    private readonly Element[] m_elements;
    /// <summary>
    /// Config entries are fetched through delegates on every read, so each access sees whatever
    /// entry Plugin holds at that moment rather than one captured when these static bars are
    /// constructed.
    /// </summary>
    private readonly Func<ConfigEntry<float>> m_x;
    private readonly Func<ConfigEntry<float>> m_y;
    private readonly Func<ConfigEntry<bool>> m_vertical;
    private readonly Func<ConfigEntry<float>> m_scale;

    private Hud m_hud;
    private RectTransform m_root;
    /// <summary>
    /// Fallback only. Build replaces it with the vanilla hotbar's element spacing.
    /// </summary>
    private float m_spacing = 70f;
    /// <summary>
    /// Once set by a caught exception, Tick does nothing for the rest of the session.
    /// </summary>
    private bool m_failed;

    private QuickslotBar(string name, GearSlot first, int count,
                         Func<ConfigEntry<float>> x, Func<ConfigEntry<float>> y,
                         Func<ConfigEntry<bool>> vertical, Func<ConfigEntry<float>> scale)
    {
        Name = name;
        m_first = first;
        m_elements = new Element[count];
        m_x = x;
        m_y = y;
        m_vertical = vertical;
        m_scale = scale;
    }

    /// <summary>
    /// Slot counts come from Topology and size each bar's element array.
    /// </summary>
    internal static readonly QuickslotBar
        Quick = new QuickslotBar("Quickslots", GearSlot.Quick1, Topology.QuickslotCount,
                                 () => Plugin.QuickslotBarX, () => Plugin.QuickslotBarY, () => Plugin.QuickslotBarVertical, () => Plugin.QuickslotBarScale),
        Food  = new QuickslotBar("Food", GearSlot.Food1, Topology.FoodSlotCount,
                                 () => Plugin.FoodBarX, () => Plugin.FoodBarY, () => Plugin.FoodBarVertical, () => Plugin.FoodBarScale),
        Mead  = new QuickslotBar("Mead", GearSlot.Mead1, Topology.MeadSlotCount,
                                 () => Plugin.MeadBarX, () => Plugin.MeadBarY, () => Plugin.MeadBarVertical, () => Plugin.MeadBarScale);

    internal static readonly QuickslotBar[] All = { Quick, Food, Mead };

    internal ConfigEntry<float> X { get { return m_x(); } }
    internal ConfigEntry<float> Y { get { return m_y(); } }
    internal ConfigEntry<bool> Vertical { get { return m_vertical(); } }
    internal ConfigEntry<float> Scale { get { return m_scale(); } }

    internal static void TickAll(Hud hud, Player player)
    {
        foreach (QuickslotBar bar in All)
        {
            bar.Tick(hud, player);
        }
    }

    private void Tick(Hud hud, Player player)
    {
        if (m_failed)
        {
            return;
        }
        try
        {
            // rebuild whenever the hud is replaced or our root is gone
            if (m_hud != hud || m_root == null)
            {
                // If Build finds no vanilla hotbar it leaves m_root null, so the next check exits
                // and the build is retried on the next tick.
                Build(hud);
            }
            if (m_root == null)
            {
                return;
            }

            bool editing = QuickslotBarEditor.IsOpen;
            // While the bar editor is open the bar is shown even with the inventory up or the bar
            // switched off in config, so it can still be placed.
            bool shown = player != null && GearholdState.IsReady(player) && hud.m_rootObject.activeInHierarchy &&
                         (editing || (Plugin.ShowQuickslotBar.Value && !InventoryGui.IsVisible()));

            // shown with nothing to show would leave an empty, vanilla-styled row.
            // Refresh strips the slots that turned out empty, and then there may be none left.
            if (shown)
            {
                shown = Refresh(player, editing) > 0;
            }

            if (m_root.gameObject.activeSelf != shown)
            {
                // Compared first so SetActive runs only on a change.
                m_root.gameObject.SetActive(shown);
            }
        }
        catch (Exception e)
        {
            m_failed = true;
            if (m_root != null)
            {
                m_root.gameObject.SetActive(false);
            }
            Plugin.Log.LogError("Gearhold " + Name + " bar failed, bar disabled until restart: " + e);
        }
    }

    // Each copied element already owns its own icon, amount, durability and
    // equipped marker, so it is copied whole.
    private void Build(Hud hud)
    {
        m_hud = hud;
        HotkeyBar vanilla = hud.GetComponentInChildren<HotkeyBar>(true);
        if (vanilla == null || vanilla.m_elementPrefab == null)
        {
            return;
        }
        // Cells are laid out at the same pitch as vanilla's, so a bar of n cells is n times this
        // wide.
        m_spacing = vanilla.m_elementSpace;

        m_root = UiKit.Rect("BraneNo" + Name + "Bar", hud.m_rootObject.transform);
        // Anchored to the bottom centre of the HUD root, so the X and Y config values applied in
        // Refresh are offsets from there.
        m_root.anchorMin = m_root.anchorMax = new Vector2(0.5f, 0.0f);
        m_root.pivot = new Vector2(0.5f, 0.0f);
        m_root.sizeDelta = new Vector2(m_spacing * m_elements.Length, m_spacing + KeyHeight);

        for (int i = 0; i < m_elements.Length; i++)
        {
            GameObject go = UnityEngine.Object.Instantiate(vanilla.m_elementPrefab, m_root);
            go.name = Name + (i + 1);
            Transform t = go.transform;

            // vanilla's own binding text, switched off so its label is not drawn twice
            TMP_Text binding = t.Find("binding")?.GetComponent<TMP_Text>();
            if (binding != null) { binding.enabled = false; }

            // our own label, copied in the binding's font and drawn above the cell
            TMP_Text key = UiKit.Text(t, binding, "", 16, UiKit.Gold, TextAlignmentOptions.Bottom);
            RectTransform keyRect = key.rectTransform;
            keyRect.anchorMin = new Vector2(0.5f, 1f); keyRect.anchorMax = new Vector2(0.5f, 1f);
            keyRect.pivot = new Vector2(0.5f, 0f);
            // Made 10 units wider than a cell, and with auto-sizing the text shrinks from 16 down
            // to 10 before it would overflow.
            keyRect.sizeDelta = new Vector2(m_spacing + 10f, KeyHeight);
            keyRect.anchoredPosition = new Vector2(0f, 1f);
            key.enableAutoSizing = true;
            key.fontSizeMin = 10f;
            key.fontSizeMax = 16f;
            key.outlineWidth = 0.2f;
            key.outlineColor = Color.black;

            // Lookups by child name may find nothing and leave a field null, so Refresh checks
            // each one before use.
            m_elements[i] = new Element
            {
                Go          = go,
                Icon        = t.Find("icon")?.GetComponent<Image>(),
                Amount      = t.Find("amount")?.GetComponent<TMP_Text>(),
                Key         = key,
                Durability  = t.Find("durability")?.GetComponent<GuiBar>(),
                Equipped    = t.Find("equiped")?.gameObject
            };
            // Vanilla's queued and selected markers are hidden here and never shown again.
            t.Find("queued")?.gameObject.SetActive(false);
            t.Find("selected")?.gameObject.SetActive(false);
            go.SetActive(false);
        }

        // Everything starts hidden; Tick shows the root only after Refresh reports at least one
        // cell.
        m_root.gameObject.SetActive(false);
    }

    // Returns how many cells the bar drew. Empty cells are stripped, which shrinks
    // the bar and re-centres it, and a bar with nothing in it shows nothing at all.
    private int Refresh(Player player, bool preview)
    {
        // Scale and position are reapplied on every call, so config changes take effect on the
        // next tick without a rebuild.
        m_root.localScale = Vector3.one * Scale.Value;
        m_root.anchoredPosition = new Vector2(X.Value, Y.Value);

        int shown = 0;
        for (int i = 0; i < m_elements.Length; i++)
        {
            // Preview counts every cell, so while editing the bar keeps its full length even with
            // empty slots.
            if (preview || Equipment.ItemIn(player, m_first + i) != null)
            {
                shown++;
            }
        }
        if (shown == 0)
        {
            return 0;
        }

        bool vertical = Vertical.Value;
        // Vertical cells stack their labels too, so each step adds KeyHeight: with a spacing of 70
        // the stride is 90.
        float stride = vertical ? m_spacing + KeyHeight : m_spacing;
        m_root.sizeDelta = vertical
            ? new Vector2(m_spacing + 10f, stride * shown)
            : new Vector2(m_spacing * shown, m_spacing + KeyHeight);

        // The cursor starts half a bar before centre: three horizontal cells at stride 70 sit at
        // -70, 0 and 70.
        float cursor = -(shown - 1) * stride / 2f;
        for (int i = 0; i < m_elements.Length; i++)
        {
            Element el = m_elements[i];
            GearSlot slot = m_first + i;
            ItemDrop.ItemData item = Equipment.ItemIn(player, slot);
            if (item == null && !preview)
            {
                if (el.Go.activeSelf) el.Go.SetActive(false);
                continue;
            }
            if (!el.Go.activeSelf) el.Go.SetActive(true);

            RectTransform rt = (RectTransform)el.Go.transform;
            // Vertical layout negates the cursor so the first slot is on top, and shifts down by
            // 10, half of KeyHeight, leaving room for the label above. Three cells at stride 90
            // land at y 80, -10 and -100.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);

            // Centring the drawn rect lands the cell on the parent's middle
            // whatever the element's own pivot is.
            rt.anchoredPosition = (vertical ? new Vector2(0f, -cursor - 10f) : new Vector2(cursor, 0f)) - rt.rect.center;
            cursor += stride;

            el.Key.text = Plugin.KeyLabel(slot);

            if (el.Icon != null)
            {
                // An empty cell appears only in preview. It keeps its frame and label but hides
                // the icon.
                el.Icon.gameObject.SetActive(item != null);
                if (item != null) { el.Icon.sprite = item.GetIcon(); }
            }
            if (el.Amount != null)
            {
                // Counts are drawn only for stackable items.
                bool stack = item != null && item.m_shared.m_maxStackSize > 1;
                el.Amount.gameObject.SetActive(stack);
                if (stack) { el.Amount.text = item.m_stack.ToString(); }
            }
            if (el.Equipped != null) { el.Equipped.SetActive(item != null && item.m_equipped); }
            if (el.Durability != null)
            {
                // The durability bar appears only on items that use durability and have lost some.
                bool worn = item != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
                el.Durability.gameObject.SetActive(worn);
                if (worn) { el.Durability.SetValue(item.m_durability <= 0f ? 1f : item.GetDurabilityPercentage()); }
            }
        }
        // This count matches the cells activated above, because both loops use the same test of
        // preview or an item in the slot.
        return shown;
    }

    /// <summary>
    /// Handles to the parts of one copied cell, found once in Build so Refresh does not search the
    /// hierarchy every tick.
    /// </summary>
    private sealed class Element
    {
        public GameObject Go;
        public Image Icon;
        public TMP_Text Amount;
        public TMP_Text Key;
        public GuiBar Durability;
        public GameObject Equipped;
    }
}
}
