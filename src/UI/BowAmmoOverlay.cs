using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using BraneNo.Core;
using BraneNo.Patches;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BraneNo.UI;

/// <summary>
/// Shows the readied bow's quiver stacks just above its hotbar cell: the node is parented to the
/// element GO and only positioned and toggled each frame; it is built lazily the first time a bow
/// is equipped in that cell.
/// </summary>
internal static class BowAmmoOverlay
{
  /// <summary>
  /// The hotbar keeps its cells in a private list; if the field isn't found the overlay simply
  /// stays hidden.
  /// </summary>
  private static readonly FieldInfo s_elements = AccessTools.Field(typeof(HotkeyBar), "m_elements");
  /// <summary>
  /// One strip per hotbar cell; index x matches inventory column x of the first row.
  /// </summary>
  private static readonly Strip[]   s_strips   = new Strip[Topology.Width];
  private static FieldInfo          s_elementGo;
  private static bool               s_failed;

  private const float RowHeight = 15f;
  private const float Width = 130f;

  private sealed class Strip
  {
    public readonly RectTransform[] Rows = new RectTransform[Topology.AmmoSlotCount];  // one row per ammo slot
    public readonly Image[] Icons = new Image[Topology.AmmoSlotCount];                 // the row's icon, next to the label
    public readonly TMP_Text[] Labels = new TMP_Text[Topology.AmmoSlotCount];
    public RectTransform Root;                                    // bottom-anchored: grows upward
  }

  // ---- ammo display per hotbar cell ---------------------------------------
  // Every quiver stack of the bow's ammo type is listed with its count; the one that will be fired
  // next is shown bright, the others in grey.
  // Whatever this class throws switches it off for the session instead of breaking the hotbar.

  internal static void Tick(Hud hud, Player player)
  {
    if (s_failed) { return; }
    try { Update(hud, player); }
    catch (Exception exc)
    {
      s_failed = true;
      Plugin.Log.LogError("Gearhold bow ammo display failed, disabled until restart: " + exc);
      // Hides every strip already built, since no later frame will toggle them.
      foreach (var strip in s_strips) { if (strip?.Root != null) { strip.Root.gameObject.SetActive(false); } }
    }
  }

  private static void Update(Hud hud, Player player)
  {
    var bar      = hud.GetComponentInChildren<HotkeyBar>(true);
    var elements = bar != null && s_elements != null ? s_elements.GetValue(bar) as IList : null;
    bool active  = Plugin.ShowBowAmmo.Value && player != null && GearholdState.IsReady(player) && elements != null;
    var inv      = active ? player.GetInventory() : null;

    for (int x = 0; x < s_strips.Length; x++)
    {
      // Only the first inventory row is the hotbar, so y is always 0.
      var bow     = active ? inv.GetItemAt(x, 0) : null;
      var element = bow != null && x < elements.Count ? ElementGo(elements[x]) : null;
      bool show   = element != null && bow.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow &&
                    player.IsItemEquiped(bow) && Fill(player, bow, Get(x, element));
      var strip = s_strips[x];
      if (strip?.Root != null && strip.Root.gameObject.activeSelf != show) { strip.Root.gameObject.SetActive(show); }
    }
  }

  private static GameObject ElementGo(object element)
  {
    if (element == null) { return null; }
    // The element type is resolved from the first element seen and the field cached for every
    // later one.
    if (s_elementGo == null) { s_elementGo = AccessTools.Field(element.GetType(), "m_go"); }
    return s_elementGo?.GetValue(element) as GameObject;
  }

  private static bool Fill(Player player, ItemDrop.ItemData bow, Strip strip)
  {
    var linked = Access.AmmoItem(player);
    int count = 0;
    for (int i = 0; i < Topology.AmmoSlotCount; i++)
    {
      // Counted first so rows can be placed top-down before any of them is laid out.
      var stack = Equipment.ItemIn(player, Topology.AmmoSlot(i));
      if (stack != null && stack.m_shared.m_ammoType == bow.m_shared.m_ammoType) { count++; }
    }
    int row = 0;
    for (int i = 0; i < Topology.AmmoSlotCount; i++)
    {
      var stack = Equipment.ItemIn(player, Topology.AmmoSlot(i));
      bool show = stack != null && stack.m_shared.m_ammoType == bow.m_shared.m_ammoType;
      strip.Rows[i].gameObject.SetActive(show);
      if (!show) { continue; }
      bool isLinked = stack == linked;
      // Rows stack upward from the bottom edge: with count 3 the first shown stack sits at 30, the
      // next at 15, the last at 0.
      strip.Rows[i].anchoredPosition = new Vector2(0f, (count - 1 - row) * RowHeight);
      strip.Icons[i].sprite = stack.GetIcon();
      strip.Icons[i].color = isLinked ? Color.white : new Color(1f, 1f, 1f, 0.55f);
      string name = Localization.instance.Localize(stack.m_shared.m_name);
      // Names over 16 characters keep 15 plus an ellipsis, so the label stays at 16 characters.
      if (name.Length > 16) { name = name.Substring(0, 15) + "…"; }
      strip.Labels[i].text  = name + "  " + stack.m_stack;
      strip.Labels[i].color = isLinked ? UiKit.Gold : new Color(0.85f, 0.82f, 0.75f, 0.7f);  // gold = fired next
      row++;
    }
    // Sized to the shown rows only; with no matching stack the height is zero and the strip is
    // hidden by the caller.
    strip.Root.sizeDelta = new Vector2(Width, count * RowHeight);
    return count > 0;
  }

  private static Strip Get(int x, GameObject element)
  {
    var strip = s_strips[x];
    // A hotbar rebuild replaces the cell object, so a strip under an old parent is destroyed and
    // rebuilt.
    if (strip?.Root != null && strip.Root.parent == element.transform) { return strip; }
    if (strip?.Root != null) { UnityEngine.Object.Destroy(strip.Root.gameObject); }

    strip = new Strip();
    var parent = (RectTransform)element.transform;
    strip.Root = UiKit.Rect("BraneNoBowAmmo", parent);
    // Centered, sitting just above the hotbar cell.
    strip.Root.anchorMin = strip.Root.anchorMax = new Vector2(0.5f, 1f);
    strip.Root.pivot = new Vector2(0.5f, 0f);
    strip.Root.anchoredPosition = new Vector2(0f, 2f);

    // The cell's own amount label is handed to the text factory so the rows can match its look; it
    // may be absent.
    var amount = element.transform.Find("amount")?.GetComponent<TMP_Text>();
    for (int row = 0; row < Topology.AmmoSlotCount; row++)  // one row per ammo slot
    {
      var cell = UiKit.Rect("Ammo" + (row + 1), strip.Root);
      cell.anchorMin = cell.anchorMax = new Vector2(0f, 0f);
      cell.pivot = new Vector2(0f, 0f);
      cell.sizeDelta = new Vector2(Width, RowHeight);
      strip.Rows[row] = cell;
      var iconGo = UiKit.Rect("Icon", cell);
      iconGo.anchorMin = iconGo.anchorMax = new Vector2(0f, 0.5f);
      iconGo.pivot = new Vector2(0f, 0.5f);
      iconGo.sizeDelta = new Vector2(14f, 14f);
      iconGo.anchoredPosition = Vector2.zero;
      var icon = iconGo.gameObject.AddComponent<Image>();
      icon.preserveAspect = true;
      // Icons and labels must not swallow clicks meant for the hotbar cell.
      icon.raycastTarget = false;
      strip.Icons[row] = icon;
      var label = UiKit.Text(cell, amount, "", 11f, Color.white, TextAlignmentOptions.Left);
      var labelRect = label.rectTransform;
      labelRect.anchorMin = new Vector2(0f, 0f);
      labelRect.anchorMax = new Vector2(1f, 1f);
      labelRect.offsetMin = new Vector2(17f, 0f);
      labelRect.offsetMax = Vector2.zero;
      label.outlineWidth = 0.25f;
      label.outlineColor = (Color32)Color.black;
      strip.Labels[row] = label;
    }
    s_strips[x] = strip;
    return strip;
  }
}
