// Stand-in for the game's items (ItemDrop, ItemData, SharedData, Inventory, VisEquipment, Sadle): plain holders of the
// game's values; equip and inventory as the game does them, no animation or rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24 }
        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes, DualKnives }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_dlc = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public ItemType m_attachOverride;
            public string m_description = "";
            public int m_maxStackSize = 1;
            public bool m_autoStack = true;
            public int m_maxQuality = 1;
            public float m_scaleByQuality;
            public float m_weight = 1f;
            public float m_scaleWeightByQuality;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_equipDuration = 1f;
            public int m_variants;
            public Vector2Int m_trophyPos;
            public PieceTable m_buildPieces;
            public bool m_centerCamera;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public float m_movementModifier, m_eitrRegenModifier;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime, m_foodRegen;
            public Material m_armorMaterial;
            public bool m_helmetHideHair;
            public float m_armor = 10f, m_armorPerLevel = 1f;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public float m_blockPower = 10f, m_blockPowerPerLevel, m_deflectionForce, m_deflectionForcePerLevel, m_timedBlockBonus = 1.5f;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f, m_backstabBonus = 4f;
            public bool m_dodgeable, m_blockable;
            public bool m_tamedOnly;
            public bool m_alwaysRotate;
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
            public GameObject m_spawnOnHit;
            public GameObject m_spawnOnHitTerrain;
            public bool m_useDurability;
            public bool m_destroyBroken = true;
            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f, m_durabilityPerLevel = 50f, m_useDurabilityDrain = 1f, m_durabilityDrain;
            public float m_aiAttackRange = 2f, m_aiAttackRangeMin, m_aiAttackInterval = 2f, m_aiAttackMaxAngle = 5f;
            public bool m_aiPrioritized;
            public bool m_aiWhenFlying = true, m_aiWhenWalking = true, m_aiWhenSwiming = true;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public StatusEffect m_consumeStatusEffect;
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_blockEffect = new EffectList();
            public EffectList m_equipEffect = new EffectList();
            public EffectList m_trailStartEffect = new EffectList();
            public string m_ammoType = "";
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_cheated;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }
        public bool IsEquipable() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Shield or ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Shoulder or ItemType.Utility or ItemType.Torch or ItemType.Tool or ItemType.Trinket;
        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Torch;
        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);
        /// <summary>
        /// The worldLevel argument is ignored in this stub, so damage grows with quality only. The
        /// game also adds a bonus for each world level.
        /// </summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            var d = m_shared.m_damages;
            if (quality > 1) d.Add(m_shared.m_damagesPerLevel, quality - 1);
            return d;
        }
        public float GetArmor() => GetArmor(m_quality, m_worldLevel);
        /// <summary>
        /// worldLevel is ignored here as well, so armor depends on quality alone, unlike the game.
        /// </summary>
        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Math.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        public float GetBaseBlockPower() => GetBaseBlockPower(m_quality);
        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Math.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        public float GetWeight() => m_shared.m_weight * m_stack;
        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public string GetTooltip() => m_shared.m_description;
        public override string ToString() => m_shared.m_name + " x" + m_stack;
    }

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public bool m_autoDestroy = true;
    public ZNetView m_nview;
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemData.m_dropPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject)) : null;
        // Only stack and quality are read back from the ZDO in this stub. The game restores the
        // item's other saved data, such as durability, variant and crafter, from it too.
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            var zdo = m_nview.GetZDO();
            m_itemData.m_stack = zdo.GetInt("stack", m_itemData.m_stack);
            m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, m_itemData.m_quality);
        }
        s_instances.Add(this);
    }
    private void OnDestroy() => s_instances.Remove(this);
    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Math.Max(1, m_itemData.m_shared.m_maxStackSize));
        m_nview?.GetZDO()?.Set("stack", m_itemData.m_stack);
    }
    public string GetHoverText() => m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
    public string GetHoverName() => m_itemData.m_shared.m_name;
    public bool Interact(Humanoid user, bool hold, bool alt) => Pickup(user);
    public bool UseItem(Humanoid user, ItemData item) => false;
    public bool Pickup(Humanoid user)
    {
        if (user == null || user.GetInventory().AddItem(m_itemData.Clone()) == false) return false;
        if (ZNetScene.instance != null && m_nview != null) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
        return true;
    }

    /// <summary>Drops a copy of an item in the world (the game's way of putting an item on the ground).</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var prefab = item.m_dropPrefab ?? (ObjectDB.instance != null ? ObjectDB.instance.m_items.FirstOrDefault(i => i.GetComponent<ItemDrop>()?.m_itemData.m_shared == item.m_shared) : null);
        if (prefab == null) return null;
        var go = Instantiate(prefab, position, rotation);
        var drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = prefab;
        if (amount > 0) drop.SetStack(amount);
        return drop;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public string m_name;
    public int m_width, m_height;
    public Action m_onChanged;
    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;
    private void Changed() => m_onChanged?.Invoke();

    /// <summary>
    /// No grid position is assigned in this stub, so m_gridPos stays at its default. The game puts
    /// each new stack in a free cell of the width-by-height grid.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        int left = item.m_stack;
        if (item.m_shared.m_maxStackSize > 1)
            foreach (var s in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality))
            {
                int add = Math.Min(left, s.m_shared.m_maxStackSize - s.m_stack);
                s.m_stack += add; left -= add;
                if (left == 0) break;
            }
        while (left > 0)
        {
            if (!HaveEmptySlot()) { Changed(); return false; }
            var c = item.Clone();
            c.m_stack = Math.Min(left, Math.Max(1, item.m_shared.m_maxStackSize));
            left -= c.m_stack;
            m_inventory.Add(c);
        }
        Changed();
        return true;
    }
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item) ? m_inventory.LastOrDefault(i => i.m_shared.m_name == item.m_shared.m_name) : null;
    }
    public ItemDrop.ItemData AddItem(string name, int stack, int quality = 1, int variant = 0, long crafterID = 0L, string crafterName = "", bool pickedUp = false, bool isSpawned = false)
    {
        int worldLevel = Game.m_worldLevel;
        var prefab = ObjectDB.instance?.GetItemPrefab(name);
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab; item.m_stack = stack; item.m_quality = quality; item.m_variant = variant;
        item.m_crafterID = crafterID; item.m_crafterName = crafterName; item.m_worldLevel = worldLevel;
        return AddItem(item) ? m_inventory.LastOrDefault(i => i.m_shared.m_name == item.m_shared.m_name) : null;
    }

    /// <summary>
    /// matchWorldLevel is ignored in this stub, so items of every world level are counted. The game
    /// compares world levels when the flag is true.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
        => m_inventory.Where(i => (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name) > 0;
    public bool RemoveItem(ItemDrop.ItemData item) { var ok = m_inventory.Remove(item); Changed(); return ok; }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }
    /// <summary>
    /// worldLevelBased is ignored in this stub, so matching items of any world level are taken.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var i in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            int take = Math.Min(amount, i.m_stack);
            i.m_stack -= take; amount -= take;
            if (i.m_stack <= 0) m_inventory.Remove(i);
            if (amount <= 0) break;
        }
        Changed();
    }
    public void RemoveAll() { m_inventory.Clear(); Changed(); }
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
        => m_inventory.FirstOrDefault(i => (isPrefabName ? i.m_dropPrefab?.name == name : i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality));
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(i => i.m_equipped).ToList();
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());
    public bool IsTeleportable() => m_inventory.All(i => i.m_shared.m_teleportable);
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand, m_rightHand, m_helmet, m_backShield, m_backMelee, m_backTwohandedMelee, m_backBow, m_backTool, m_backAtgeir;
    public SkinnedMeshRenderer m_bodyModel;
    public bool m_isPlayer;
    public string m_leftItem = "", m_rightItem = "", m_chestItem = "", m_legItem = "", m_helmetItem = "", m_shoulderItem = "", m_utilityItem = "";
    public int m_currentLeftItemHash, m_currentRightItemHash, m_currentChestItemHash, m_currentLegItemHash, m_currentHelmetItemHash, m_currentShoulderItemHash, m_currentUtilityItemHash;
    public GameObject m_leftItemInstance, m_rightItemInstance, m_helmetItemInstance;
    public List<GameObject> m_chestItemInstances, m_legItemInstances, m_shoulderItemInstances;

    public void SetLeftItem(string name) => m_leftItem = name;
    public void SetRightItem(string name) => m_rightItem = name;
    public void SetChestItem(string name) => m_chestItem = name;
    public void SetLegItem(string name) => m_legItem = name;
    public void SetHelmetItem(string name) => m_helmetItem = name;
    public void SetShoulderItem(string name) => m_shoulderItem = name;
    private void Update() => UpdateEquipmentVisuals();

    /// <summary>The game's visual update: each slot whose item changed gets its model attached.</summary>
    public void UpdateEquipmentVisuals()
    {
        SetRightHandEquipped(m_rightItem.GetStableHashCode0());
        SetLeftHandEquipped(m_leftItem.GetStableHashCode0());
        SetHelmetEquipped(m_helmetItem.GetStableHashCode0());
        SetChestEquipped(m_chestItem.GetStableHashCode0());
        SetLegEquipped(m_legItem.GetStableHashCode0());
        SetShoulderEquipped(m_shoulderItem.GetStableHashCode0());
    }
    public bool SetRightHandEquipped(int hash)
    {
        if (m_currentRightItemHash == hash) return false;
        if (m_rightItemInstance) Destroy(m_rightItemInstance);
        m_currentRightItemHash = hash;
        m_rightItemInstance = hash != 0 ? AttachItem(hash, 0, m_rightHand) : null;
        return true;
    }
    public bool SetLeftHandEquipped(int hash)
    {
        if (m_currentLeftItemHash == hash) return false;
        if (m_leftItemInstance) Destroy(m_leftItemInstance);
        m_currentLeftItemHash = hash;
        m_leftItemInstance = hash != 0 ? AttachItem(hash, 0, m_leftHand) : null;
        return true;
    }
    public bool SetHelmetEquipped(int hash)
    {
        if (m_currentHelmetItemHash == hash) return false;
        if (m_helmetItemInstance) Destroy(m_helmetItemInstance);
        m_currentHelmetItemHash = hash;
        m_helmetItemInstance = hash != 0 ? AttachItem(hash, 0, m_helmet) : null;
        return true;
    }
    public bool SetChestEquipped(int hash)
    {
        if (m_currentChestItemHash == hash) return false;
        m_currentChestItemHash = hash;
        Clear(m_chestItemInstances);
        m_chestItemInstances = hash != 0 ? AttachArmor(hash) : null;
        return true;
    }
    public bool SetLegEquipped(int hash)
    {
        if (m_currentLegItemHash == hash) return false;
        m_currentLegItemHash = hash;
        Clear(m_legItemInstances);
        m_legItemInstances = hash != 0 ? AttachArmor(hash) : null;
        return true;
    }
    public bool SetShoulderEquipped(int hash)
    {
        if (m_currentShoulderItemHash == hash) return false;
        m_currentShoulderItemHash = hash;
        Clear(m_shoulderItemInstances);
        m_shoulderItemInstances = hash != 0 ? AttachArmor(hash) : null;
        return true;
    }
    private static void Clear(List<GameObject> list) { if (list != null) foreach (var g in list) if (g) Destroy(g); }

    /// <summary>Attaches a copy of the item's "attach" child (or the item's prefab) to the joint.</summary>
    public GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false)
    {
        var prefab = ObjectDB.instance?.GetItemPrefab(itemHash);
        if (prefab == null) return null;
        var attach = prefab.transform.Find("attach") ?? prefab.transform;
        var go = Instantiate(attach.gameObject, joint != null ? joint : transform, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        return go;
    }
    /// <summary>Attaches each "attach_skin" child of the item to the body.</summary>
    public List<GameObject> AttachArmor(int itemHash, int variant = -1)
    {
        var prefab = ObjectDB.instance?.GetItemPrefab(itemHash);
        var list = new List<GameObject>();
        if (prefab == null) return list;
        foreach (Transform child in prefab.transform)
        {
            if (!child.gameObject.name.StartsWith("attach_skin")) continue;
            var go = Instantiate(child.gameObject, transform, false);
            list.Add(go);
        }
        return list;
    }
}

internal static class HashExt
{
    public static int GetStableHashCode0(this string s) => string.IsNullOrEmpty(s) ? 0 : s.GetStableHashCode();
}

public class Sadle : MonoBehaviour, Interactable, Hoverable, IDoodadController
{
    public string m_hoverText = "";
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public float m_maxStamina = 100f, m_runStaminaDrain = 10f, m_swimStaminaDrain = 10f, m_staminaRegen = 10f, m_staminaRegenHungry = 10f;
    public Character m_character;
    public ZNetView m_nview;
    private Player _rider;
    private float _stamina;
    private Vector3 _moveDir;
    private bool _run;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_nview = m_character != null ? m_character.GetComponent<ZNetView>() : null;
        _stamina = m_maxStamina;
    }
    public float GetStamina() => _stamina;
    public float GetMaxStamina() => m_maxStamina;
    public Component GetControlledComponent() => m_character;
    public Vector3 GetPosition() => transform.position;
    public bool IsValid() => this != null;
    public string GetHoverText() => m_hoverText;
    public string GetHoverName() => m_hoverText;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    /// <summary>The game's mount: a player mounts when the saddle is free; the rider dismounts with another use.</summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player p)) return false;
        if (_rider == p) { p.StopDoodadControl(); return true; }
        if (_rider != null) return false;
        if (Vector3.Distance(p.transform.position, transform.position) > m_maxUseRange) return false;
        _rider = p;
        p.StartDoodadControl(this);
        return true;
    }
    public void OnUseStop(Player player) { if (_rider == player) _rider = null; }
    public bool HaveValidUser() => _rider != null;
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        _moveDir = moveDir; _run = run;
    }
    private void Update()
    {
        if (m_character == null) return;
        float dt = Time.deltaTime;
        if (_moveDir.sqrMagnitude > 0f)
        {
            float speed = _run && _stamina > 0f ? m_character.m_runSpeed : m_character.m_walkSpeed;
            if (_run) _stamina = Mathf.Max(0f, _stamina - m_runStaminaDrain * dt);
            m_character.transform.position += m_character.transform.rotation * _moveDir.normalized * speed * dt;
        }
        else _stamina = Mathf.Min(m_maxStamina, _stamina + m_staminaRegen * dt);
        if (_rider != null) _rider.transform.position = (m_attachPoint != null ? m_attachPoint : transform).position;
    }
}

public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}
