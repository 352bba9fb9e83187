// Stand-in for the game's world objects: the item database, texts, on-screen messages, the session and its
// world keys, network objects with their key/value data, containers and graves, and the visual equipment that
// shows item models on a character.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(p => p.name.GetStableHashCode() == hash);
    public Recipe GetRecipe(string prefabName) => m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.gameObject.name == prefabName);
}

public class Localization
{
    public static Localization instance = new Localization();
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string text) => m_words[key] = text;

    /// <summary>Replaces each known $token by its text; unknown tokens stay as they are.</summary>
    public string Localize(string text) =>
        text == null ? "" : Regex.Replace(text, @"\$[A-Za-z0-9_]+", m => m_words.TryGetValue(m.Value.Substring(1), out string w) ? w : m.Value);

    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = 0; i < words.Length; i++) result = result.Replace("{" + i + "}", Localize(words[i]));
        return result;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    /// <summary>Host side: every message shown, localized.</summary>
    public static event Action<MessageType, string> Shown;

    /// <summary>
    /// Nothing is drawn or queued. The text is localized, " x" plus the amount is added when the
    /// amount is above zero (3 gives "Wood x3"), and Shown is raised at once. The icon argument is
    /// ignored. The game's HUD instead queues the message and shows it on screen with its icon.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance.Localize(text) + (amount > 0 ? " x" + amount : "");
        Shown?.Invoke(type, shown);
    }
}

public enum GlobalKeys { NoTombstone, TeleportAll, NoPortals }
public enum PlayerStatType { PlaceStacks, Deaths, CraftsOrUpgrades }

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_durabilityRate = 1f;
    private PlayerProfile m_profile;
    public readonly Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();

    public void SetPlayerProfile(PlayerProfile profile) => m_profile = profile;
    public PlayerProfile GetPlayerProfile() => m_profile;

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f) =>
        m_stats[stat] = (m_stats.TryGetValue(stat, out float v) ? v : 0f) + amount;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);

    /// <summary>Host side: the world key is set (on) or removed (off).</summary>
    public void SetGlobalKey(GlobalKeys key, bool on)
    {
        if (on) m_globalKeys.Add(key);
        else m_globalKeys.Remove(key);
    }
}

/// <summary>The shared data of one network object. Every peer sees the same ZDO of an object.</summary>
public class ZDO
{
    /// <summary>The peer this process is.</summary>
    public static long s_sessionID = 1;
    public long m_owner = s_sessionID;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();

    public int GetInt(string name, int defaultValue = 0) => m_values.TryGetValue(name, out object v) && v is int i ? i : defaultValue;
    public string GetString(string name, string defaultValue = "") => m_values.TryGetValue(name, out object v) && v is string s ? s : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    /// <summary>
    /// Setting a value here only stores it locally. In the game, a set on a ZDO also raises its
    /// data revision so that the change is sent to the other peers.
    /// </summary>
    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, string value) => m_values[name] = value;
    public void Set(int hash, long value) => m_longs[hash] = value;
}

public static class ZDOVars
{
    public static readonly int s_owner = "owner".GetStableHashCode();
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo = new ZDO();
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == ZDO.s_sessionID;
    public ZDO GetZDO() => m_zdo;
    /// <summary>Host side: this object shows another peer's ZDO.</summary>
    public void SetZDO(ZDO zdo) => m_zdo = zdo;
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public Inventory m_inventory = new Inventory("Chest", null, 5, 2);
    public Inventory GetInventory() => m_inventory;
}

/// <summary>A stand that shows one item handed to it.</summary>
public class ItemStand : MonoBehaviour, IItemReceiver
{
    public ItemDrop.ItemData m_item;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_item != null) return false;
        m_item = item.Clone();
        m_item.m_stack = 1;
        m_item.m_equipped = false;
        if (user.IsItemEquiped(item)) user.UnequipItem(item);
        user.GetInventory().RemoveOneItem(item);
        return true;
    }
}

public class TombStone : MonoBehaviour
{
    private Container m_container;
    private ZNetView m_nview;

    private void Awake()
    {
        m_container = GetComponent<Container>();
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string ownerName, long ownerUID)
    {
        m_nview.GetZDO().Set(ZDOVars.s_owner, ownerUID);
        m_nview.GetZDO().Set("ownerName", ownerName);
    }

    /// <summary>Takes everything when it fits, else opens the grave like a chest.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt = false)
    {
        if (hold || !(character is Player player)) return false;
        if (EasyFitInInventory())
        {
            player.GetInventory().MoveAll(m_container.GetInventory());
            if (m_container.GetInventory().NrOfItems() == 0) Destroy(gameObject);
        }
        else if (InventoryGui.instance != null) InventoryGui.instance.Show(m_container);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EasyFitInInventory() =>
        Player.m_localPlayer != null && Player.m_localPlayer.GetInventory().GetEmptySlots() >= m_container.GetInventory().NrOfItems();
}

/// <summary>Which item models a character shows. The setters take the prefab name hashes; the models are made
/// from the item prefabs' "attach" parts in LateUpdate.</summary>
public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    private int m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_leftBackItem, m_rightBackItem;
    private int m_currentRightItemHash, m_currentLeftItemHash, m_currentChestItemHash, m_currentLegItemHash, m_currentHelmetItemHash;
    private int m_currentShoulderItemHash, m_currentUtilityItemHash, m_currentLeftBackItemHash, m_currentRightBackItemHash;
    private GameObject m_rightItemInstance, m_leftItemInstance, m_helmetItemInstance, m_leftBackItemInstance, m_rightBackItemInstance;
    private List<GameObject> m_chestItemInstances = new List<GameObject>(), m_legItemInstances = new List<GameObject>();
    private List<GameObject> m_shoulderItemInstances = new List<GameObject>(), m_utilityItemInstances = new List<GameObject>();

    public void SetRightItem(int hash, int quality) => m_rightItem = hash;
    public void SetLeftItem(int hash, int variant, int quality) => m_leftItem = hash;
    public void SetRightBackItem(int hash, int quality) => m_rightBackItem = hash;
    public void SetLeftBackItem(int hash, int variant, int quality) => m_leftBackItem = hash;
    public void SetChestItem(int hash) => m_chestItem = hash;
    public void SetLegItem(int hash) => m_legItem = hash;
    public void SetHelmetItem(int hash) => m_helmetItem = hash;
    public void SetShoulderItem(int hash, int variant, int quality) => m_shoulderItem = hash;
    public void SetUtilityItem(int hash) => m_utilityItem = hash;

    /// <summary>Host side: the hash shown in each slot ("right", "left", "chest", "leg", "helmet", "shoulder",
    /// "utility", "leftBack", "rightBack").</summary>
    public int CurrentHash(string slot) => (int)typeof(VisEquipment).GetField("m_current" + char.ToUpper(slot[0]) + slot.Substring(1) + "ItemHash",
        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(this);

    /// <summary>Host side: the models drawn in a slot (same names as CurrentHash).</summary>
    public GameObject[] Models(string slot)
    {
        const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        string name = "m_" + slot + "ItemInstance";
        object value = (typeof(VisEquipment).GetField(name, flags) ?? typeof(VisEquipment).GetField(name + "s", flags)).GetValue(this);
        return (value as List<GameObject> ?? new List<GameObject> { value as GameObject }).Where(g => g != null).ToArray();
    }

    private void LateUpdate() => UpdateVisuals();

    public void UpdateVisuals()
    {
        bool changed = false;
        changed |= One(m_rightItem, ref m_currentRightItemHash, ref m_rightItemInstance);
        changed |= One(m_leftItem, ref m_currentLeftItemHash, ref m_leftItemInstance);
        changed |= One(m_helmetItem, ref m_currentHelmetItemHash, ref m_helmetItemInstance);
        changed |= One(m_leftBackItem, ref m_currentLeftBackItemHash, ref m_leftBackItemInstance);
        changed |= One(m_rightBackItem, ref m_currentRightBackItemHash, ref m_rightBackItemInstance);
        changed |= Many(m_chestItem, ref m_currentChestItemHash, m_chestItemInstances);
        changed |= Many(m_legItem, ref m_currentLegItemHash, m_legItemInstances);
        changed |= Many(m_shoulderItem, ref m_currentShoulderItemHash, m_shoulderItemInstances);
        changed |= Many(m_utilityItem, ref m_currentUtilityItemHash, m_utilityItemInstances);
        if (changed)
        {
            BodyTexture("_ChestTex", m_currentChestItemHash, ref m_nakedChest);
            BodyTexture("_LegsTex", m_currentLegItemHash, ref m_nakedLegs);
            UpdateLodgroup();
        }
    }

    private Texture m_nakedChest, m_nakedLegs;

    /// <summary>The body wears the armour material's texture for the piece, or its own skin without one.</summary>
    private void BodyTexture(string property, int itemHash, ref Texture naked)
    {
        if (m_bodyModel == null) return;
        Material body = m_bodyModel.material;
        if (naked == null) naked = body.GetTexture(property);
        Material armour = itemHash == 0 ? null : ObjectDB.instance.GetItemPrefab(itemHash)?.GetComponent<ItemDrop>().m_itemData.m_shared.m_armorMaterial;
        body.SetTexture(property, armour != null && armour.HasProperty(property) && armour.GetTexture(property) != null ? armour.GetTexture(property) : naked);
    }

    private bool One(int wanted, ref int current, ref GameObject instance)
    {
        if (wanted == current) return false;
        current = wanted;
        if (instance != null) DestroyNow(instance);
        instance = Attach(wanted);
        return true;
    }

    private bool Many(int wanted, ref int current, List<GameObject> instances)
    {
        if (wanted == current) return false;
        current = wanted;
        foreach (GameObject go in instances) DestroyNow(go);
        instances.Clear();
        GameObject made = Attach(wanted);
        if (made != null) instances.Add(made);
        return true;
    }

    private static void DestroyNow(GameObject go)
    {
        go.transform.SetParent(null, false);
        Destroy(go);
    }

    private GameObject Attach(int hash)
    {
        GameObject prefab = hash == 0 || ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(hash);
        Transform attach = prefab != null ? prefab.transform.Find("attach") : null;
        if (attach == null) return null;
        GameObject model = Instantiate(attach.gameObject, transform);
        model.name = prefab.name;
        return model;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateLodgroup() { }
}
