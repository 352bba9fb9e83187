// Stand-in for the game's start-up and for what the host does: starts the world (item database, inventory
// screen, HUD, session), spawns the local player from the character profile, saves and loads it (relog),
// drops items for the player to pick up, crafts, dies and runs frames. The example and the tests call this.
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Builds and drives a small game world for tests and an example. StartWorld must come first: the
/// other methods read the item database, Game and the screen root that it sets up. It makes the
/// root object, the item database and recipes, the singletons and the localized words only once,
/// builds the screens if there are none, and gives the game a new profile on every call.
/// SpawnPlayer builds a character, makes it the local player, loads it from that profile and spawns
/// it. Logout, Die and Relog save to the profile before destroying the player, so Login or the
/// respawn brings back the saved state. BuildScreens wires the inventory screen and the hotkey bar
/// together from the small Rect, Img and Text builders.
/// </summary>
public static class GameHost
{
    private static GameObject s_world;

    private static readonly (string, string)[] s_words =
    {
        ("msg_added", "Added"), ("msg_noroom", "Your inventory is full"), ("msg_stackall", "Stacked items:"),
        ("msg_stackall_none", "Nothing to stack"), ("msg_broke", "{0} broke"), ("msg_missingrequirement", "Missing requirements"),
        ("msg_crafted", "Crafted"), ("msg_nomore", "You can't eat more of that yet"), ("msg_isfull", "You are too full to eat"),
        ("msg_notenoughcoins", "Not enough coins"), ("msg_sold", "Bought"), ("KEY_Hide", "R"),
        ("msg_noteleport", "You can't teleport carrying that"), ("msg_teleported", "Teleported"),
    };

    public static PlayerProfile Profile => Game.instance.GetPlayerProfile();

    /// <summary>The root of everything on screen (the inventory screen and the HUD).</summary>
    public static Transform Screen { get; private set; }

    /// <summary>Starts the world once: item database, session, screens. A new character each call.</summary>
    public static void StartWorld(string playerName = "Viking", long playerID = 4242)
    {
        if (s_world == null)
        {
            s_world = new GameObject("_GameMain");
            var prefabs = new GameObject("Prefabs");
            prefabs.transform.SetParent(s_world.transform, false);
            prefabs.SetActive(false);
            ObjectDB.instance = s_world.AddComponent<ObjectDB>();
            ObjectDB.instance.m_items = Prefabs.Create(prefabs.transform);
            ObjectDB.instance.m_recipes = Prefabs.Recipes();
            Game.instance = s_world.AddComponent<Game>();
            ZoneSystem.instance = s_world.AddComponent<ZoneSystem>();
            MessageHud.instance = s_world.AddComponent<MessageHud>();
            Chat.instance = s_world.AddComponent<Chat>();
            EventSystem.current = s_world.AddComponent<EventSystem>();
            StoreGui.instance = s_world.AddComponent<StoreGui>();
            foreach (var (key, text) in s_words) Localization.instance.AddWord(key, text);
            Sprite.Create(new Texture2D(8, 8) { name = "text_field" }, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(3, 3, 3, 3));
            new Material(new Shader("Custom/LitGui")) { name = "lithud" };
        }
        if (Screen == null) BuildScreens();
        Game.instance.SetPlayerProfile(new PlayerProfile(playerName, playerID));
    }

    /// <summary>Spawns the local player as the game does: made, set local, loaded from the profile, then spawned.</summary>
    public static Player SpawnPlayer()
    {
        Player player = MakeCharacter("Player", null);
        player.SetPlayerID(Profile.GetPlayerID(), Profile.GetName());
        Player.m_localPlayer = player;
        Profile.LoadPlayerData(player);
        player.OnSpawned();
        return player;
    }

    /// <summary>A character object as the player prefab has it: network view, visual equipment with its body
    /// model, and the Player.</summary>
    internal static Player MakeCharacter(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<ZNetView>();
        VisEquipment vis = go.AddComponent<VisEquipment>();
        var body = new GameObject("body");
        body.transform.SetParent(go.transform, false);
        vis.m_bodyModel = body.AddComponent<SkinnedMeshRenderer>();
        var skin = new Material(Prefabs.ArmorShader) { name = "PlayerBody" };
        skin.SetTexture("_ChestTex", Prefabs.Bands("body_chest_d", "skin"));
        skin.SetTexture("_LegsTex", Prefabs.Bands("body_legs_d", "skin"));
        vis.m_bodyModel.sharedMaterial = skin;
        return go.AddComponent<Player>();
    }

    /// <summary>Saves the character, leaves the world (its screens go with it) and enters again.</summary>
    public static Player Relog()
    {
        Logout();
        return Login();
    }

    /// <summary>Saves the character and leaves the world for the start screen.</summary>
    public static void Logout()
    {
        Player player = Player.m_localPlayer;
        Profile.SavePlayerData(player);
        Object.Destroy(player.gameObject);
        Object.Destroy(Screen.gameObject);
        Object.FlushDestroyed();
        Player.m_localPlayer = null;
    }

    /// <summary>Enters the world again from the start screen.</summary>
    public static Player Login()
    {
        if (s_start != null) Object.Destroy(s_start.gameObject);
        Object.FlushDestroyed();
        BuildScreens();
        return SpawnPlayer();
    }

    /// <summary>The start screen's character select showing this profile's character (after Logout).</summary>
    public static Player CharacterSelect()
    {
        if (s_start == null) s_start = new GameObject("StartGui").AddComponent<FejdStartup>();
        s_start.ShowCharacter(Profile);
        return s_start.GetPreviewPlayer();
    }

    private static FejdStartup s_start;

    /// <summary>An item of this prefab lying in the world.</summary>
    public static GameObject Drop(string prefabName, int stack)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        if (prefab == null) return null;
        GameObject go = Object.Instantiate(prefab, null);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = drop.m_itemData.Clone();
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_stack = stack;
        return go;
    }

    /// <summary>The local player picks up a dropped item.</summary>
    public static bool Give(string prefabName, int stack) =>
        Drop(prefabName, stack) is GameObject go && Player.m_localPlayer.Pickup(go, true);

    /// <summary>The local player crafts the recipe that makes this prefab.</summary>
    public static bool Craft(string prefabName)
    {
        Recipe recipe = ObjectDB.instance.GetRecipe(prefabName);
        if (recipe == null) return false;
        InventoryGui.instance.SetCraftRecipe(recipe);
        InventoryGui.instance.DoCrafting(Player.m_localPlayer);
        return true;
    }

    /// <summary>The player looks at a new item stand (true) or at nothing (false).</summary>
    public static ItemStand LookAtItemStand(bool look)
    {
        Player player = Player.m_localPlayer;
        player.m_hovering = look ? new GameObject("ItemStand").AddComponent<ItemStand>().gameObject : null;
        return look ? player.m_hovering.GetComponent<ItemStand>() : null;
    }

    /// <summary>Another player who joins: a character owned by another peer, drawn from what its ZDO says.</summary>
    public static Player JoinRemotePlayer()
    {
        Player remote = MakeCharacter("OtherPlayer", null);
        remote.SetPlayerID(9001, "Other");
        remote.GetComponent<ZNetView>().SetZDO(new ZDO { m_owner = ZDO.s_sessionID + 1 });
        return remote;
    }

    /// <summary>A remote player shows this item where its type is worn, as its synced equipment says.</summary>
    public static void RemoteWears(Player remote, string prefabName)
    {
        VisEquipment vis = remote.GetComponent<VisEquipment>();
        ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefabName).GetComponent<ItemDrop>().m_itemData;
        int hash = prefabName.GetStableHashCode();
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: vis.SetHelmetItem(hash); break;
            case ItemDrop.ItemData.ItemType.Chest: vis.SetChestItem(hash); break;
            case ItemDrop.ItemData.ItemType.Legs: vis.SetLegItem(hash); break;
            case ItemDrop.ItemData.ItemType.Shoulder: vis.SetShoulderItem(hash, 0, 1); break;
            case ItemDrop.ItemData.ItemType.Shield: case ItemDrop.ItemData.ItemType.Bow: vis.SetLeftItem(hash, 0, 1); break;
            default: vis.SetRightItem(hash, 1); break;
        }
    }

    /// <summary>The chest beside the player.</summary>
    public static Container Chest => s_chest != null ? s_chest : (s_chest = new GameObject("Chest").AddComponent<Container>());
    private static Container s_chest;

    /// <summary>The player steps through a portal, as far as what is carried allows.</summary>
    public static bool UsePortal()
    {
        Player player = Player.m_localPlayer;
        if (!player.IsTeleportable())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return false;
        }
        player.Message(MessageHud.MessageType.Center, "$msg_teleported");
        return true;
    }

    /// <summary>The local player dies, leaves a grave and spawns again.</summary>
    public static Player Die()
    {
        Player player = Player.m_localPlayer;
        player.m_health = 0f;
        player.CreateTombStone();
        Profile.SavePlayerData(player);
        Object.Destroy(player.gameObject);
        Object.FlushDestroyed();
        return SpawnPlayer();
    }

    /// <summary>The local player uses the newest grave.</summary>
    public static bool InteractWithGrave()
    {
        TombStone grave = Object.FindObjectsOfType<TombStone>().LastOrDefault();
        return grave != null && grave.Interact(Player.m_localPlayer, false);
    }

    private static void BuildScreens()
    {
        var canvas = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
        canvas.transform.SetParent(s_world.transform, false);
        Screen = canvas.transform;
        Transform prefabs = Rect("Prefabs", canvas.transform, 0, 0, 0, 0);
        prefabs.gameObject.SetActive(false);

        // The inventory screen: player column on the left, crafting column on the right.
        RectTransform screen = Rect("Inventory_screen", canvas.transform, 0, 0, 1920, 1080);
        CanvasGroup visibility = screen.gameObject.AddComponent<CanvasGroup>();
        visibility.alpha = 0f;
        RectTransform root = Rect("root", screen, 0, 0, 1920, 1080);
        RectTransform player = Rect("Player", root, -560, 200, 590, 500);
        Img("Bkg", player, "woodpanel_playerinventory", 0, 0, 590, 500);
        RectTransform crafting = Rect("Crafting", root, 560, 200, 590, 700);
        Img("Darken", crafting, "darken_blob", 0, 0, 1920, 1080).color = new Color(0, 0, 0, 0.5f);
        Img("Bkg", crafting, "woodpanel_trophys", 0, 0, 590, 700);
        Img("Decription", crafting, "item_background", 120, -100, 300, 300);
        Img("BraidLineHorisontalMedium", crafting, "braid_line", 0, 300, 560, 10);
        TMP_Text station = Text("CraftingStationName", crafting, "Crafting", 0, 320);
        TMP_Text description = Text("RecipeDescription", crafting, "", 120, -100);
        RectTransform tabRect = Rect("TabCraft", crafting, -200, 330, 120, 40);
        Img("Bkg", tabRect, "button", 0, 0, 120, 40);
        Button tab = tabRect.gameObject.AddComponent<Button>();
        Text("Text", tabRect, "Craft", 0, 0);
        RectTransform scrollRect = Rect("RecipeListScroll", crafting, -20, 0, 10, 500);
        Scrollbar scroll = scrollRect.gameObject.AddComponent<Scrollbar>();
        RectTransform container = Rect("Container", root, -560, -200, 590, 300);
        container.gameObject.SetActive(false);

        GameObject element = ElementPrefab(prefabs);
        var gui = screen.gameObject;
        gui.SetActive(false);
        InventoryGui inventoryGui = gui.AddComponent<InventoryGui>();
        inventoryGui.m_visibility = visibility;
        inventoryGui.m_player = player;
        inventoryGui.m_crafting = crafting;
        inventoryGui.m_container = container;
        inventoryGui.m_tabCraft = tab;
        inventoryGui.m_craftingStationName = station;
        inventoryGui.m_recipeDecription = description;
        inventoryGui.m_recipeListScroll = scroll;
        inventoryGui.m_playerGrid = Grid("PlayerGrid", player, element);
        inventoryGui.m_containerGrid = Grid("ContainerGrid", container, element);
        gui.SetActive(true);


        // The HUD with the hotkey bar.
        RectTransform hudRoot = Rect("hudroot", canvas.transform, 0, 0, 1920, 1080);
        Hud hud = hudRoot.gameObject.AddComponent<Hud>();
        hud.m_rootObject = hudRoot.gameObject;
        RectTransform bar = Rect("HotKeyBar", hudRoot, -900, 480, 600, 70);
        GameObject hotkey = new GameObject("HotkeyElement", typeof(RectTransform));
        hotkey.transform.SetParent(prefabs, false);
        ((RectTransform)hotkey.transform).sizeDelta = new Vector2(64, 64);
        hotkey.AddComponent<Image>().sprite = Sprite.Create(new Texture2D(4, 4) { name = "hotbar_slot" }, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
        Text("binding", hotkey.transform, "", 0, 28);
        Img("icon", hotkey.transform, null, 0, 0, 48, 48);
        Text("amount", hotkey.transform, "", 0, -24);
        Rect("durability", hotkey.transform, 0, -30, 48, 4).gameObject.AddComponent<GuiBar>();
        Img("equiped", hotkey.transform, "equipped_mark", 0, 0, 64, 64).enabled = false;
        Img("queued", hotkey.transform, "queued_mark", 0, 0, 64, 64).enabled = false;
        Rect("selected", hotkey.transform, 0, 0, 64, 64).gameObject.SetActive(false);
        HotkeyBar hotkeyBar = bar.gameObject.AddComponent<HotkeyBar>();
        hotkeyBar.m_elementPrefab = hotkey;
    }

    private static GameObject ElementPrefab(Transform prefabs)
    {
        var go = new GameObject("InventoryElement", typeof(RectTransform));
        go.transform.SetParent(prefabs, false);
        ((RectTransform)go.transform).sizeDelta = new Vector2(64, 64);
        go.AddComponent<Image>().sprite = Sprite.Create(new Texture2D(4, 4) { name = "item_slot" }, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
        InventoryElement element = go.AddComponent<InventoryElement>();
        go.AddComponent<UIInputHandler>();
        element.m_icon = Img("icon", go.transform, null, 0, 0, 48, 48);
        element.m_amount = Text("amount", go.transform, "", 0, -24);
        element.m_quality = Text("quality", go.transform, "", 24, 24);
        element.m_durability = Rect("durability", go.transform, 0, -30, 48, 4).gameObject.AddComponent<GuiBar>();
        element.m_equiped = Img("equiped", go.transform, "equipped_mark", 0, 0, 64, 64);
        element.m_queued = Img("queued", go.transform, "queued_mark", 0, 0, 64, 64);
        element.m_noteleport = Img("noteleport", go.transform, "noteleport_mark", 20, 20, 16, 16);
        element.m_food = Img("foodicon", go.transform, "food_mark", -20, 20, 16, 16);
        element.m_dropFocus = Img("dropFocus", go.transform, "dropfocus_mark", 0, 0, 64, 64);
        foreach (Image overlay in new[] { element.m_equiped, element.m_queued, element.m_noteleport, element.m_food, element.m_dropFocus }) overlay.enabled = false;
        element.m_selected = Rect("selected", go.transform, 0, 0, 64, 64).gameObject;
        Text("binding", go.transform, "", -24, 24);
        var tooltipPrefab = new GameObject("InventoryTooltip", typeof(RectTransform));
        tooltipPrefab.transform.SetParent(prefabs, false);
        element.m_tooltip = go.AddComponent<UITooltip>();
        element.m_tooltip.m_tooltipPrefab = tooltipPrefab;
        return go;
    }

    private static InventoryGrid Grid(string name, Transform parent, GameObject element)
    {
        RectTransform rect = Rect(name, parent, 0, 0, 560, 280);
        InventoryGrid grid = rect.gameObject.AddComponent<InventoryGrid>();
        grid.m_elementPrefab = element;
        return grid;
    }

    private static RectTransform Rect(string name, Transform parent, float x, float y, float w, float h)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(w, h);
        return rect;
    }

    private static Image Img(string name, Transform parent, string sprite, float x, float y, float w, float h)
    {
        Image image = Rect(name, parent, x, y, w, h).gameObject.AddComponent<Image>();
        if (sprite != null) image.sprite = Sprite.Create(new Texture2D(4, 4) { name = sprite }, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
        return image;
    }

    private static TMP_Text Text(string name, Transform parent, string text, float x, float y)
    {
        TMP_Text label = Rect(name, parent, x, y, 100, 30).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.font = s_font ??= new TMP_FontAsset { name = "Norse" };
        return label;
    }

    private static TMP_FontAsset s_font;
}
