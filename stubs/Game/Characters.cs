// Stand-in for the game's characters: Character, Humanoid (equipping into its slot fields, hiding hand items,
// using and picking up items, the visual equipment set-up) and Player (the local player, custom data and unique
// keys, food, status modifiers, hotbar and Hide keys, save and load, the grave).
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    protected readonly SEMan m_seman = new SEMan();
    public float m_health = 100f;
    public HitData.DamageModifiers m_damageModifiers;
    /// <summary>Host side: what the character is doing (the game's animation and physics decide it).</summary>
    public bool m_attacking, m_dodging, m_swimming, m_teleporting, m_inCutscene, m_onGround = true;

    public bool IsDead() => m_health <= 0f;
    public virtual bool InAttack() => m_attacking;
    public virtual bool InDodge() => m_dodging;
    public bool IsOnGround() => m_onGround;
    public bool IsSwimming() => m_swimming;
    public virtual bool IsTeleporting() => m_teleporting;
    public virtual bool InCutscene() => m_inCutscene;
    public SEMan GetSEMan() => m_seman;
    /// <summary>
    /// The weak spot is ignored and the stored modifiers come back unchanged; the game takes a weak
    /// spot's own modifiers when given one and applies those of worn armour and active status
    /// effects on top.
    /// </summary>
    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null) => m_damageModifiers;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    private ItemDrop.ItemData m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem;
    private ItemDrop.ItemData m_utilityItem, m_trinketItem, m_ammoItem, m_hiddenRightItem, m_hiddenLeftItem;
    protected VisEquipment m_visEquipment;

    protected virtual void Awake() => m_visEquipment = GetComponent<VisEquipment>();

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (item == m_rightItem || item == m_leftItem || item == m_helmetItem || item == m_chestItem || item == m_legItem
            || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem || item == m_ammoItem);

    /// <summary>Wears the item in its slot (or hands), taking off what it replaces.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // Only presence in the inventory is checked, and triggerEquipEffects is only passed on;
        // the game also refuses to equip while attacking or dodging or while swimming off the
        // ground, refuses a broken item, and plays equip effects when asked.
        if (IsItemEquiped(item)) return true;
        if (!m_inventory.ContainsItem(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, triggerEquipEffects);
                if (m_leftItem != null && m_leftItem.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
                    UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                m_hiddenRightItem = null;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                m_hiddenRightItem = m_hiddenLeftItem = null;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_leftItem = item;
                m_hiddenRightItem = m_hiddenLeftItem = null;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, triggerEquipEffects);
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
                    UnequipItem(m_rightItem, triggerEquipEffects);
                m_leftItem = item;
                m_hiddenLeftItem = null;
                break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, triggerEquipEffects); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, triggerEquipEffects); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, triggerEquipEffects); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, triggerEquipEffects); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, triggerEquipEffects); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, triggerEquipEffects); m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, triggerEquipEffects); m_ammoItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect);
        SetupEquipment();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (!IsItemEquiped(item)) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect.NameHash(), true);
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem })
            UnequipItem(item, false);
    }

    /// <summary>Puts the hand items away onto the back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem == null && (onlyRightHand || m_leftItem == null)) return false;
        ItemDrop.ItemData right = m_rightItem, left = onlyRightHand ? null : m_leftItem;
        UnequipItem(right, false);
        UnequipItem(left, false);
        m_hiddenRightItem = right;
        m_hiddenLeftItem = left;
        SetupEquipment();
        return true;
    }

    /// <summary>Takes the hidden hand items back into the hands.</summary>
    public void ShowHandItems()
    {
        ItemDrop.ItemData right = m_hiddenRightItem, left = m_hiddenLeftItem;
        m_hiddenRightItem = m_hiddenLeftItem = null;
        if (left != null) EquipItem(left, false);
        if (right != null) EquipItem(right, false);
    }

    public void ToggleEquipped(ItemDrop.ItemData item)
    {
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    /// <summary>Eats or drinks a consumable, puts gear on or off, or (when not from the inventory screen) gives
    /// the item to what the player looks at.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (!inventory.ContainsItem(item)) return;
        if (!fromInventoryGui && GetHoverObject() != null)
        {
            IItemReceiver receiver = GetHoverObject().GetComponentInParent<IItemReceiver>();
            if (receiver != null && receiver.UseItem(this, item)) return;
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) ConsumeItem(inventory, item);
        else if (item.IsEquipable()) ToggleEquipped(item);
    }

    protected virtual GameObject GetHoverObject() => null;
    protected virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item) => false;

    /// <summary>Takes a dropped item from the world into the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        // autoequip and autoPickupDelay are ignored here; the game uses them to put some picked-up
        // items straight into free hands and to wait out a fresh drop's pickup delay.
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        ItemDrop.ItemData item = drop.m_itemData;
        int amount = item.m_stack;
        if (!m_inventory.AddItem(item))
        {
            Message(MessageHud.MessageType.Center, "$msg_noroom");
            return false;
        }
        Destroy(go);
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, item.GetIcon());
        return true;
    }

    protected virtual void SetupEquipment()
    {
        if (m_visEquipment != null) SetupVisEquipment(m_visEquipment, false);
    }

    /// <summary>Tells the visual equipment which item models to show.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (!isRagdoll)
        {
            visEq.SetLeftItem(Hash(m_leftItem), m_leftItem?.m_variant ?? 0, m_leftItem?.m_quality ?? 0);
            visEq.SetRightItem(Hash(m_rightItem), m_rightItem?.m_quality ?? 0);
            visEq.SetLeftBackItem(Hash(m_hiddenLeftItem), m_hiddenLeftItem?.m_variant ?? 0, m_hiddenLeftItem?.m_quality ?? 0);
            visEq.SetRightBackItem(Hash(m_hiddenRightItem), m_hiddenRightItem?.m_quality ?? 0);
        }
        visEq.SetChestItem(Hash(m_chestItem));
        visEq.SetLegItem(Hash(m_legItem));
        visEq.SetHelmetItem(Hash(m_helmetItem));
        visEq.SetShoulderItem(Hash(m_shoulderItem), m_shoulderItem?.m_variant ?? 0, m_shoulderItem?.m_quality ?? 0);
        visEq.SetUtilityItem(Hash(m_utilityItem));
    }

    private static int Hash(ItemDrop.ItemData item) => item?.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
}

/// <summary>Something in the world a player can hand an item to (an item stand, a fire, a pet).</summary>
public interface IItemReceiver
{
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class PlayerProfile
{
    private readonly long m_playerID;
    private byte[] m_playerData;
    public string m_playerName;

    public PlayerProfile(string name, long id) { m_playerName = name; m_playerID = id; }
    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        // Unlike the game, the profile's ID and name are not passed to the player here, and a
        // profile with no saved data leaves the player as is instead of giving the starting items.
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    private static readonly FieldInfo[] s_equipmentModifierSourceFields = new[]
    {
        "m_movementModifier", "m_attackStaminaModifier", "m_blockStaminaModifier", "m_dodgeStaminaModifier", "m_swimStaminaModifier",
        "m_sneakStaminaModifier", "m_runStaminaModifier", "m_jumpStaminaModifier", "m_heatResistanceModifier",
    }.Select(n => typeof(ItemDrop.ItemData.SharedData).GetField(n)).ToArray();

    public class MinorActionData { public ItemDrop.ItemData m_item; }

    public class Food
    {
        public string m_name;
        public ItemDrop.ItemData m_item;
        public float m_time;
        public bool CanEatAgain() => m_time < m_item.m_shared.m_foodBurnTime / 2f;
    }

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private readonly Dictionary<string, string> m_uniqueKeyValues = new Dictionary<string, string>();
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    private readonly List<Food> m_foods = new List<Food>();
    private readonly float[] m_equipmentModifierValues = new float[s_equipmentModifierSourceFields.Length];
    private bool m_isLoading;
    private long m_playerID;
    private string m_playerName = "";
    /// <summary>Host side: what the player looks at.</summary>
    public GameObject m_hovering;

    public static List<Player> GetAllPlayers() => s_players;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_inventory.m_onChanged = () => { };
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; m_playerName = name; }
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public bool TryGetUniqueKeyValue(string key, out string value) => m_uniqueKeyValues.TryGetValue(key, out value);
    public void AddUniqueKeyValue(string key, string value) => m_uniqueKeyValues[key] = value;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    /// <summary>The game teaches the player a recipe (known by the name of the item it makes).</summary>
    public void AddKnownRecipe(Recipe recipe) => m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
    public bool IsEquipActionQueued(ItemDrop.ItemData item) => m_actionQueue.Any(a => a.m_item == item);

    /// <summary>Host side: an action waits in the player's queue (on), or the queue has run (off).</summary>
    public void SetActionQueued(bool queued)
    {
        m_actionQueue.Clear();
        if (queued) m_actionQueue.Add(new MinorActionData());
    }

    public bool IsTeleportable() => m_inventory.IsTeleportable();

    protected override GameObject GetHoverObject() => m_hovering;

    /// <summary>Rows of the inventory grid (the game's own size is four).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInventorySize(int rows)
    {
        m_inventory.SetHeight(rows);
        if (InventoryGui.instance != null) InventoryGui.instance.SetInventorySize(rows);
    }

    private bool TakeInput() =>
        !IsDead() && (Chat.instance == null || !Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible()
        && !StoreGui.IsVisible() && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen();

    /// <summary>Food timers, and for the local player the hotbar keys 1-8 and the Hide key.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        foreach (Food food in m_foods) food.m_time -= Time.deltaTime;
        m_foods.RemoveAll(f => f.m_time <= 0f);
        UpdateModifiers();
        if (this != m_localPlayer || !TakeInput()) return;
        for (int i = 1; i <= 8; i++)
            if (ZInput.GetKeyDown(KeyCode.Alpha0 + i)) UseHotbarItem(i);
        if (ZInput.GetButtonDown("Hide"))
        {
            if (GetRightItem() != null || GetLeftItem() != null) HideHandItems(false, true);
            else ShowHandItems();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    protected override void SetupEquipment()
    {
        base.SetupEquipment();
        UpdateModifiers();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateModifiers()
    {
        for (int i = 0; i < m_equipmentModifierValues.Length; i++)
            m_equipmentModifierValues[i] = m_inventory.GetAllItems().Where(IsItemEquiped).Sum(item => (float)s_equipmentModifierSourceFields[i].GetValue(item.m_shared));
    }

    public float GetEquipmentMovementModifier() => m_equipmentModifierValues[0];
    public float GetEquipmentAttackStaminaModifier() => m_equipmentModifierValues[1];
    public float GetEquipmentBlockStaminaModifier() => m_equipmentModifierValues[2];
    public float GetEquipmentDodgeStaminaModifier() => m_equipmentModifierValues[3];
    public float GetEquipmentSwimStaminaModifier() => m_equipmentModifierValues[4];
    public float GetEquipmentSneakStaminaModifier() => m_equipmentModifierValues[5];
    public float GetEquipmentRunStaminaModifier() => m_equipmentModifierValues[6];
    public float GetEquipmentJumpStaminaModifier() => m_equipmentModifierValues[7];
    public float GetEquipmentHeatResistanceModifier() => m_equipmentModifierValues[8];

    public float GetBodyArmor() => m_inventory.GetAllItems().Where(i => IsItemEquiped(i) && i.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Helmet
        or ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder).Sum(i => i.GetArmor());

    /// <summary>
    /// A fixed base of 300, plus 150 only for a status effect named BeltStrength; the game starts
    /// from the player's own base value and lets each active status effect add its carry-weight
    /// bonus.
    /// </summary>
    public float GetMaxCarryWeight() => 300f + (m_seman.GetStatusEffects().Any(e => e.name == "BeltStrength") ? 150f : 0f);

    public List<Food> GetFoods() => m_foods;

    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        Food same = m_foods.FirstOrDefault(f => f.m_name == item.m_shared.m_name);
        if (same != null && !same.CanEatAgain())
        {
            if (showMessages) Message(MessageHud.MessageType.Center, "$msg_nomore");
            return false;
        }
        if (same != null || m_foods.Count < 3 || m_foods.Any(f => f.CanEatAgain())) return true;
        if (showMessages) Message(MessageHud.MessageType.Center, "$msg_isfull");
        return false;
    }

    public bool CanConsumeItem(ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        if (checkWorldLevel && item.m_worldLevel < Game.m_worldLevel) return false;
        bool food = item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f;
        if (food && !CanEat(item, true)) return false;
        StatusEffect effect = item.m_shared.m_consumeStatusEffect;
        return effect == null || !m_seman.HaveStatusEffect(effect.NameHash());
    }

    private void EatFood(ItemDrop.ItemData item)
    {
        Food food = m_foods.FirstOrDefault(f => f.m_name == item.m_shared.m_name)
            ?? (m_foods.Count < 3 ? null : m_foods.OrderBy(f => f.m_time).First(f => f.CanEatAgain()));
        if (food == null) m_foods.Add(food = new Food { m_name = item.m_shared.m_name });
        food.m_name = item.m_shared.m_name;
        food.m_item = item.Clone();
        food.m_time = item.m_shared.m_foodBurnTime;
    }

    protected override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (!CanConsumeItem(item)) return false;
        if (item.m_shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        if (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f) EatFood(item);
        inventory.RemoveOneItem(item);
        return true;
    }

    /// <summary>After loading: the items saved as worn are put on again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipInventoryItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().Where(i => i.m_equipped).ToList())
        {
            item.m_equipped = false;
            if (!EquipItem(item, false)) item.m_equipped = false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() { }

    public void Save(ZPackage pkg)
    {
        // Writes only a version of 1, the two string maps, the known recipes and the inventory;
        // the game's save also holds stats, known stations and materials, appearance, skills and
        // more, in a different layout.
        pkg.Write(1);
        WriteMap(pkg, m_customData);
        WriteMap(pkg, m_uniqueKeyValues);
        pkg.Write(m_knownRecipes.Count);
        foreach (string recipe in m_knownRecipes) pkg.Write(recipe);
        m_inventory.Save(pkg);
    }

    /// <summary>Reads what Save wrote, then puts the worn items on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_isLoading = true;
        pkg.ReadInt();
        ReadMap(pkg, m_customData);
        ReadMap(pkg, m_uniqueKeyValues);
        m_knownRecipes.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_knownRecipes.Add(pkg.ReadString());
        m_inventory.Load(pkg);
        EquipInventoryItems();
        m_isLoading = false;
    }

    private static void WriteMap(ZPackage pkg, Dictionary<string, string> map)
    {
        pkg.Write(map.Count);
        foreach (var pair in map) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
    }

    private static void ReadMap(ZPackage pkg, Dictionary<string, string> map)
    {
        map.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) map[pkg.ReadString()] = pkg.ReadString();
    }

    /// <summary>Leaves the inventory in a grave where the player stands (not with the no-grave world key).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0 || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoTombstone)) return;
        UnequipAllItems();
        var go = new GameObject("Player_tombstone");
        go.AddComponent<ZNetView>();
        Container container = go.AddComponent<Container>();
        container.m_inventory = new Inventory("Grave", null, m_inventory.GetWidth(), m_inventory.GetHeight());
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) container.m_inventory.GetAllItems().Add(item);
        m_inventory.GetAllItems().Clear();
        m_inventory.UpdateTotalWeight();
        container.m_inventory.UpdateTotalWeight();
        go.AddComponent<TombStone>().Setup(m_playerName, m_playerID);
    }
}
