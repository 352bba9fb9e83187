// Stand-in for the game's screens and input: the inventory screen with its grids, elements, drag item and
// crafting, tooltips, the HUD with its hotkey bar, the trader, the other screens' visibility, the game's key
// wrapper and the weapon trail.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player, m_crafting, m_container;
    public Button m_tabCraft;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public TMP_Text m_craftingStationName, m_recipeDecription;
    public Scrollbar m_recipeListScroll;
    public CanvasGroup m_visibility;
    private bool m_visible;
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount;
    private Recipe m_craftRecipe;
    private int m_gridRows = 4;

    private void Awake()
    {
        instance = this;
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_playerGrid.m_onRightClick = OnRightClickItem;
        m_containerGrid.m_onSelected = OnSelectedItem;
        m_containerGrid.m_onRightClick = OnRightClickItem;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
    public bool IsContainerOpen() => m_currentContainer != null;
    public int GetGridRows() => m_gridRows;

    public void Show(Container container = null)
    {
        m_visible = true;
        m_visibility.alpha = 1f;
        m_currentContainer = container;
        m_container.gameObject.SetActive(container != null);
    }

    public void Hide()
    {
        if (m_dragItem != null) SetupDragItem(null, null, 1);
        m_visible = false;
        m_visibility.alpha = 0f;
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    /// <summary>Rows of the player grid view.</summary>
    public void SetInventorySize(int rows) => m_gridRows = rows;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible || player == null) return;
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        if (m_currentContainer != null) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    /// <summary>A click on a grid cell: lifts its item, or puts the lifted one down there.</summary>
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Inventory target = grid.GetInventory();
        if (m_dragItem == null)
        {
            if (item != null) SetupDragItem(item, target, item.m_stack);
            return;
        }
        if (m_dragItem == item) { SetupDragItem(null, null, 1); return; }
        if (!m_dragInventory.ContainsItem(m_dragItem)) { SetupDragItem(null, null, 1); return; }
        if (m_dragInventory == target && (item == null || !item.IsSameType(m_dragItem)))
        {
            if (item != null) item.m_gridPos = m_dragItem.m_gridPos;
            m_dragItem.m_gridPos = pos;
            target.UpdateTotalWeight();
        }
        else if (!target.MoveItemToThis(m_dragInventory, m_dragItem, m_dragAmount, pos.x, pos.y)) return;
        SetupDragItem(null, null, 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer != null) Player.m_localPlayer.UseItem(grid.GetInventory(), item, true);
    }

    /// <summary>Host side: the recipe the crafting button makes.</summary>
    public void SetCraftRecipe(Recipe recipe) => m_craftRecipe = recipe;

    /// <summary>Takes the recipe's resources and adds what it makes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        // Only the set recipe's resource counts are checked and taken; the game's crafting also
        // weighs the crafting station and handles upgrades of an existing item.
        if (m_craftRecipe == null) return;
        Inventory inventory = player.GetInventory();
        if (m_craftRecipe.m_resources.Any(r => inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        foreach (Recipe.Requirement r in m_craftRecipe.m_resources)
            inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount, -1, true);
        ItemDrop.ItemData made = inventory.AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount, 1, 0, player.GetPlayerID(), player.GetPlayerName());
        if (made == null) { player.Message(MessageHud.MessageType.Center, "$msg_noroom"); return; }
        Game.instance.IncrementPlayerStat(PlayerStatType.CraftsOrUpgrades);
        player.Message(MessageHud.MessageType.Center, "$msg_crafted " + made.m_shared.m_name);
    }
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    private Inventory m_inventory;
    private List<InventoryElement> m_elements = new List<InventoryElement>();

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    /// <summary>One element per cell of the inventory's current width and height.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory.GetWidth(), height = m_inventory.GetHeight();
        if (m_elements.Count != width * height)
        {
            foreach (InventoryElement old in m_elements) Destroy(old.gameObject);
            m_elements.Clear();
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    GameObject go = Instantiate(m_elementPrefab, transform);
                    go.name = "Cell " + (x + 1) + "," + (y + 1);
                    ((RectTransform)go.transform).anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                    InventoryElement element = go.GetComponent<InventoryElement>();
                    element.m_pos = new Vector2i(x, y);
                    UIInputHandler input = go.GetComponent<UIInputHandler>();
                    // Every click here passes Modifier.Select, whatever keys are held, so the
                    // split, move and drop paths of the callbacks are never reached; the game's
                    // grid picks the modifier from the keys held during the click.
                    input.m_onLeftClick = h => m_onSelected?.Invoke(this, m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y), element.m_pos, Modifier.Select);
                    input.m_onRightClick = h => m_onRightClick?.Invoke(this, m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y), element.m_pos);
                    m_elements.Add(element);
                }
        }
        foreach (InventoryElement e in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(e.m_pos.x, e.m_pos.y);
            e.m_used = item != null;
            e.m_icon.enabled = item != null;
            e.m_icon.sprite = item?.GetIcon();
            e.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            e.m_quality.text = item != null && item.m_shared.m_maxQuality > 1 ? item.m_quality.ToString() : "";
            e.m_equiped.enabled = item != null && item.m_equipped;
            e.m_queued.enabled = item != null && player != null && player.IsEquipActionQueued(item);
            e.m_noteleport.enabled = item != null && !item.m_shared.m_teleportable;
            e.m_food.enabled = item != null && item.m_shared.m_food > 0f;
            e.m_selected.SetActive(item != null && item == dragItem);
            bool worn = item != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
            e.m_durability.gameObject.SetActive(worn);
            if (worn) e.m_durability.SetValue(item.GetDurabilityPercentage());
            if (item != null) CreateItemTooltip(item, e.m_tooltip);
            else e.m_tooltip.Set("", "");
        }
    }

    /// <summary>
    /// Builds its own short text with fixed English labels for quality, durability percent and
    /// weight after the localized description, rather than the game's full item tooltip.
    /// </summary>
    private void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        string text = Localization.instance.Localize(item.m_shared.m_description);
        if (item.m_shared.m_maxQuality > 1) text += "\nQuality: " + item.m_quality;
        if (item.m_shared.m_useDurability) text += "\nDurability: " + Mathf.RoundToInt(item.GetDurabilityPercentage() * 100f) + "%";
        text += "\nWeight: " + item.GetWeight().ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        tooltip.Set(item.m_shared.m_name, text.Trim());
    }
}

public class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
    public bool m_used;
    public Image m_icon, m_equiped, m_queued, m_noteleport, m_food, m_dropFocus;
    public TMP_Text m_amount, m_quality;
    public GuiBar m_durability;
    public GameObject m_selected;
    public UITooltip m_tooltip;
}

/// <summary>Relays pointer events on a UI object to the callbacks set on it.</summary>
public class UIInputHandler : UIBehaviour, IPointerClickHandler, IPointerDownHandler, IPointerEnterHandler
{
    public Action<UIInputHandler> m_onLeftClick, m_onRightClick, m_onLeftDown, m_onRightDown, m_onPointerEnter;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) m_onLeftClick?.Invoke(this);
        else if (eventData.button == PointerEventData.InputButton.Right) m_onRightClick?.Invoke(this);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) m_onLeftDown?.Invoke(this);
        else if (eventData.button == PointerEventData.InputButton.Right) m_onRightDown?.Invoke(this);
    }

    public void OnPointerEnter(PointerEventData eventData) => m_onPointerEnter?.Invoke(this);
}

/// <summary>A hover text; the one under the pointer is the one shown.</summary>
public class UITooltip : UIBehaviour, IPointerEnterHandler
{
    /// <summary>Host side: the tooltip the pointer is over.</summary>
    public static UITooltip s_current;
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";

    /// <summary>
    /// Only topic and text are stored here; anchor and anchorOffset are ignored and nothing is
    /// drawn, while the game's tooltip places its popup near the given anchor.
    /// </summary>
    public void Set(string topic, string text, RectTransform anchor = null, Vector2 anchorOffset = default)
    {
        m_topic = topic;
        m_text = text;
    }

    /// <summary>
    /// No pointer-exit handler exists in this stub, so s_current keeps the last tooltip entered
    /// after the pointer leaves it.
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData) => s_current = this;
}

public class GuiBar : MonoBehaviour
{
    public float m_value = 1f;
    /// <summary>
    /// Only the clamped value is stored; unlike the game's bar, nothing on screen is resized.
    /// </summary>
    public void SetValue(float v) => m_value = Mathf.Clamp01(v);
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    /// <summary>Host side: the build menu is open.</summary>
    public static bool s_pieceSelectionVisible;
    private void Awake() => instance = this;
    public static bool IsPieceSelectionVisible() => s_pieceSelectionVisible;
}

/// <summary>The HUD's row of the first inventory row's items, with their keys 1-8.</summary>
public class HotkeyBar : MonoBehaviour
{
    public class ElementData
    {
        public GameObject m_go;
        public Image m_icon;
        public TMP_Text m_amount;
    }

    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    private List<ElementData> m_elements = new List<ElementData>();

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (m_elements.Count == 0)
            for (int i = 0; i < 8; i++)
            {
                GameObject go = Instantiate(m_elementPrefab, transform);
                go.name = "Hotkey" + (i + 1);
                ((RectTransform)go.transform).anchoredPosition = new Vector2(i * m_elementSpace, 0f);
                go.transform.Find("binding").GetComponent<TMP_Text>().text = (i + 1).ToString();
                m_elements.Add(new ElementData { m_go = go, m_icon = go.transform.Find("icon").GetComponent<Image>(), m_amount = go.transform.Find("amount").GetComponent<TMP_Text>() });
            }
        for (int i = 0; i < m_elements.Count; i++)
        {
            ItemDrop.ItemData item = player.GetInventory().GetItemAt(i, 0);
            m_elements[i].m_icon.enabled = item != null;
            m_elements[i].m_icon.sprite = item?.GetIcon();
            m_elements[i].m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
        }
    }
}

/// <summary>The trader's screen.</summary>
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public static bool s_visible;
    public static bool IsVisible() => s_visible;

    /// <summary>Pays the price in coins (when the player can afford it) and adds the item.</summary>
    public bool BuyItem(string prefabName, int price)
    {
        Player player = Player.m_localPlayer;
        Inventory inventory = player.GetInventory();
        if (inventory.CountItems("$item_coins") < price)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_notenoughcoins");
            return false;
        }
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (!inventory.CanAddItem(item, -1))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noroom");
            return false;
        }
        inventory.RemoveItem("$item_coins", price, -1, true);
        inventory.AddItem(item);
        player.Message(MessageHud.MessageType.Center, "$msg_sold " + item.m_shared.m_name);
        return true;
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;
    public bool HasFocus() => m_focused;
}

public class Console : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class Menu : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class Minimap : MonoBehaviour
{
    public static bool s_open;
    public static bool IsOpen() => s_open;
}

public class TextInput : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

/// <summary>The game's key wrapper: named buttons map to keys.</summary>
public static class ZInput
{
    /// <summary>
    /// Only these three names are mapped, so GetButton and GetButtonDown return false for any other
    /// name; the game's wrapper has a full, rebindable button table.
    /// </summary>
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Hide", KeyCode.R }, { "Use", KeyCode.E }, { "Inventory", KeyCode.Tab },
    };

    /// <summary>
    /// logWarning is ignored and Unity's legacy Input is read directly.
    /// </summary>
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
    /// <summary>
    /// Always false in this stub, so code that waits for a button release never sees one, unlike
    /// the game's wrapper, which reports the release.
    /// </summary>
    public static bool GetButtonUp(string name) => false;
}

public class MeleeWeaponTrail : MonoBehaviour
{
    private Color[] _colors = { Color.white, new Color(1f, 1f, 1f, 0f) };
}

/// <summary>The start screen: shows the selected character.</summary>
public class FejdStartup : MonoBehaviour
{
    private Player m_playerInstance;
    public Player GetPreviewPlayer() => m_playerInstance;

    /// <summary>Host side: shows this character in the preview.</summary>
    public void ShowCharacter(PlayerProfile profile) => SetupCharacterPreview(profile);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupCharacterPreview(PlayerProfile profile)
    {
        if (m_playerInstance != null) Destroy(m_playerInstance.gameObject);
        m_playerInstance = GameHost.MakeCharacter("PreviewPlayer", transform);
        profile.LoadPlayerData(m_playerInstance);
    }
}
