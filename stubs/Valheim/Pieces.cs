// Stand-in for the game's database, pieces and stations (ObjectDB, Recipe, Piece, PieceTable, WearNTear, Fireplace,
// TeleportWorld, CraftingStation, Smelter, Trader, ItemStand, BossStone, Destructible, MineRock...): plain holders of
// the game's values; use, damage, fuel, teleport, trade and the temple stones as the game does them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Plain holders of the game's values for pieces, stations and world objects. Health, fuel, portal
/// tags and offered items live in each object's ZDO, reached through its ZNetView. Damage subtracts
/// the modified total from the stored health, and at zero or below the object is destroyed through
/// ZNetScene. Portal links are read from ZDOMan, and ObjectDB's lookup maps item name hashes to
/// their prefabs.
/// </summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public class Recipe : ScriptableObject
{
    [Serializable]
    public class RequirementList { }
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_qualityResultAmountMultiplier = 1f;
    public int m_listSortWeight = 100;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    /// <summary>The game's Awake: the instance and the item lookup, each item knowing its prefab.</summary>
    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var it in m_items)
        {
            if (it == null) continue;
            m_itemByHash[it.name.GetStableHashCode()] = it;
            var drop = it.GetComponent<ItemDrop>();
            if (drop != null) drop.m_itemData.m_dropPrefab = it;
        }
    }
    /// <summary>The game copies the items, recipes and status effects of another database (the main menu's) into this one.</summary>
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }
    public bool IsValid() => m_items.Count > 0;
    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var g) ? g : null;
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s != null && s.NameHash() == nameHash);
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith)
        => m_items.Select(i => i.GetComponent<ItemDrop>()).Where(d => d != null && d.m_itemData.m_shared.m_itemType == type && d.name.StartsWith(startWith)).ToList();
}

public class Piece : MonoBehaviour, Hoverable
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, All = 100 }
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public bool m_canBeRemoved = true;
    public bool m_isUpgrade;
    public EffectList m_placeEffect = new EffectList();
    public ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    public bool CanBeRemoved() => m_canBeRemoved;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public bool m_useCategories = true;
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    public bool m_noRoofWear = true, m_noSupportWear = true;
    public EffectList m_destroyedEffect = new EffectList();
    public ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); if (m_nview?.GetZDO() != null && m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_health, m_health); }
    public float GetHealth() => m_nview?.GetZDO()?.GetFloat(ZDOVars.s_health, m_health) ?? m_health;
    /// <summary>A hit on a piece: the damage after its modifiers comes off its health.</summary>
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var d = hit.m_damage;
        m_damages.ApplyTo(ref d);
        hit.m_damage = d;
        ApplyDamage(d.GetTotalDamage(), hit);
    }
    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        if (m_nview == null || !m_nview.IsValid() || damage <= 0f) return false;
        float h = GetHealth() - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, h);
        if (h <= 0f) Destroy(hitData, false);
        return true;
    }
    /// <summary>The game's weathering: an exposed piece loses a little health each tick.</summary>
    public void UpdateWear(float time)
    {
        if (m_nview == null || !m_nview.IsValid() || m_noRoofWear) return;
        ApplyDamage(m_health * 0.001f * time);
    }
    public void Remove(bool blockDrop = false) => Destroy(null, blockDrop);
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        // The hitData and blockDrop arguments are unused here, so a destroyed piece gives back
        // none of its building resources, whereas the game's piece drops them unless the drop is
        // blocked.
        m_destroyedEffect?.Create(transform.position, transform.rotation);
        ZNetScene.instance?.Destroy(gameObject);
    }
    private void Update() => UpdateWear(Time.deltaTime);
}

public class Fireplace : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "Fire";
    public float m_startFuel = 3f, m_maxFuel = 10f, m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public ItemDrop m_fuelItem;
    public GameObject m_enabledObject;
    public ZNetView m_nview;
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview?.GetZDO() != null && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
    }
    public float GetFuel() => m_nview?.GetZDO()?.GetFloat(ZDOVars.s_fuel, 0f) ?? 0f;
    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;
    /// <summary>The game's burn: fuel runs down unless it is infinite.</summary>
    private void Update()
    {
        if (m_nview == null || !m_nview.IsOwner() || m_infiniteFuel) return;
        float fuel = GetFuel();
        if (fuel > 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - Time.deltaTime / Mathf.Max(0.001f, m_secPerFuel)));
        if (m_enabledObject != null) m_enabledObject.SetActive(IsBurning());
    }
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_fuelItem == null || GetFuel() > m_maxFuel - 1f) return false;
        var inv = user.GetInventory();
        if (!inv.HaveItem(m_fuelItem.m_itemData.m_shared.m_name)) return false;
        inv.RemoveItem(m_fuelItem.m_itemData.m_shared.m_name, 1);
        m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
}

public class TeleportWorld : MonoBehaviour, Hoverable, Interactable
{
    public float m_activationRange = 5f;
    public float m_exitDistance = 1f;
    public bool m_allowAllItems;
    public Transform m_proximityRoot;
    public ZNetView m_nview;
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_proximityRoot == null) m_proximityRoot = transform;
    }
    public string GetText() => m_nview?.GetZDO()?.GetString(ZDOVars.s_tag, "") ?? "";
    public void SetText(string text) { m_nview?.GetZDO()?.Set(ZDOVars.s_tag, text); ZDOMan.instance?.SetDirtyPortals(); }
    /// <summary>The link that the server made (ZDOMan.ConnectPortals): the other portal with the same tag.</summary>
    public bool HaveTarget() => TargetFound();
    public bool TargetFound()
    {
        var me = m_nview?.GetZDO();
        return me != null && ZDOMan.instance.GetZDO(me.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)) != null;
    }
    public string GetHoverText() => "Portal \"" + GetText() + "\"" + (HaveTarget() ? "" : " (no target)");
    public string GetHoverName() => "Portal";
    public bool Interact(Humanoid human, bool hold, bool alt) { if (hold) return false; SetText(GetText()); return true; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    /// <summary>The game's teleport: the player goes to the linked portal's exit.</summary>
    public void Teleport(Player player)
    {
        if (!TargetFound()) return;
        if (!player.IsTeleportable(m_allowAllItems)) { player.Message(MessageHud.MessageType.Center, "$msg_noteleport"); return; }
        var other = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        var rot = other.GetRotation();
        player.TeleportTo(other.GetPosition() + rot * Vector3.forward * m_exitDistance + Vector3.up, rot, true);
        Game.instance?.IncrementPlayerStat(PlayerStatType.PortalsUsed);
    }
    private bool _playerInside;
    /// <summary>The game's trigger: the local player stepping into the portal (not standing in it) is teleported.</summary>
    private void Update()
    {
        var p = Player.m_localPlayer;
        bool inside = p != null && !p.IsTeleporting() && Vector3.Distance(p.transform.position, m_proximityRoot.position) < 1.5f;
        if (inside && !_playerInside) Teleport(p);
        _playerInside = inside;
    }
}

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_discoverRange = 4f, m_rangeBuild = 10f;
    public bool m_craftRequireRoof = true, m_craftRequireFire = true;
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    private void Awake() => m_allStations.Add(this);
    private void OnDestroy() => m_allStations.Remove(this);
    /// <summary>The game's check: a roof where one is asked for (there is none in the open), and a fire where one is asked for.</summary>
    public bool CheckUsable(Player player, bool showMessage)
        => !m_craftRequireRoof && (!m_craftRequireFire || EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Burning | EffectArea.Type.Heat, 2f) != null);
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player p) || !CheckUsable(p, true)) return false;
        InventoryGui.instance?.Show(null, 1);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    /// <summary>
    /// Fixed at 1 in this stub, whereas the game's station rises one level for each extension built
    /// near it.
    /// </summary>
    public int GetLevel() => 1;
}

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; }
    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10, m_maxFuel = 10, m_fuelPerProduct = 1;
    public float m_secPerProduct = 10f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;
    public bool m_requiresRoof, m_haveRoof = true, m_blockedSmoke;
    public ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    public int GetQueueSize() => m_nview?.GetZDO()?.GetInt("queued", 0) ?? 0;
    public float GetFuel() => m_nview?.GetZDO()?.GetFloat(ZDOVars.s_fuel, 0f) ?? 0f;
    public bool IsActive() => GetQueueSize() > 0 && GetFuel() > 0f;
    public ItemConversion GetItemConversion(string itemName) => m_conversion.FirstOrDefault(c => c.m_from != null && c.m_from.gameObject.name == itemName);
    public bool IsItemAllowed(string itemName) => GetItemConversion(itemName) != null;
    public void OnAddOre(Humanoid user, ItemDrop.ItemData item) => m_nview?.GetZDO()?.Set("ore", item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData { public GameObject m_item; public int m_stackMin, m_stackMax; public float m_weight; public bool m_dontScale; }
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1, m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;
    public bool IsEmpty() => m_drops.Count == 0;
    public List<GameObject> GetDropList()
    {
        var list = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return list;
        int n = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < n; i++)
        {
            var d = m_drops[UnityEngine.Random.Range(0, m_drops.Count)];
            int stack = UnityEngine.Random.Range(d.m_stackMin, Math.Max(d.m_stackMin, d.m_stackMax) + 1);
            for (int s = 0; s < stack; s++) list.Add(d.m_item);
        }
        return list;
    }
}

public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;
    public EffectList m_destroyedEffect = new EffectList();
    public ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); if (m_nview?.GetZDO() != null && m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_health, m_health); }
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || hit.m_toolTier < m_minToolTier) return;
        var d = hit.m_damage;
        m_damages.ApplyTo(ref d);
        float h = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - d.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, h);
        if (h <= 0f) Destroy();
    }
    public void Destroy()
    {
        if (m_spawnWhenDestroyed != null) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        m_destroyedEffect?.Create(transform.position, transform.rotation);
        ZNetScene.instance?.Destroy(gameObject);
    }
}
public class DropOnDestroyed : MonoBehaviour { public DropTable m_dropWhenDestroyed = new DropTable(); }
public class MineRock : MonoBehaviour { public float m_health = 2f; public int m_minToolTier; public DropTable m_dropItems = new DropTable(); }
public class MineRock5 : MonoBehaviour
{
    public string m_name = ""; public float m_health = 2f; public int m_minToolTier; public DropTable m_dropItems = new DropTable(); public HitData.DamageModifiers m_damageModifiers;
    /// <summary>The game's mining: hits wear the rock down, and when it breaks its drop table falls where it stood.</summary>
    public void Damage(HitData hit)
    {
        var zdo = GetComponent<ZNetView>()?.GetZDO();
        if (zdo == null || hit.m_toolTier < m_minToolTier) return;
        var d = hit.m_damage;
        m_damageModifiers.ApplyTo(ref d);
        float h = zdo.GetFloat(ZDOVars.s_health, m_health) - d.GetTotalDamage();
        zdo.Set(ZDOVars.s_health, h);
        if (h > 0f) return;
        foreach (var item in m_dropItems.GetDropList()) Instantiate(item, transform.position + Vector3.up, Quaternion.identity);
        ZNetScene.instance?.Destroy(gameObject);
    }
}
public class Pickable : MonoBehaviour { public GameObject m_itemPrefab; public int m_amount = 1; }
public class Chair : MonoBehaviour { public string m_name = "Chair"; public Transform m_attachPoint; }
public class LodFadeInOut : MonoBehaviour { }

public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public Transform m_attachOther;
    public bool m_canBeRemoved = true;
    public bool m_autoAttach;
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
    public StatusEffect m_guardianPower;
    public ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>(); }
    /// <summary>The offered item is kept in the ZDO as its prefab's name.</summary>
    public bool HaveAttachment() => m_nview != null && m_nview.IsValid() && GetAttachedItem() != "";
    public string GetAttachedItem() => m_nview?.GetZDO()?.GetString(ZDOVars.s_item, "") ?? "";
    public bool CanAttach(ItemDrop.ItemData item) => m_supportedItems.Count == 0 || m_supportedItems.Any(s => s != null && s.m_itemData.m_shared.m_name == item.m_shared.m_name);
    /// <summary>Offering an item: a supported one is taken from the inventory and its name stored in the ZDO.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (HaveAttachment() || !CanAttach(item) || item.m_dropPrefab == null) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.GetZDO().Set(ZDOVars.s_item, item.m_dropPrefab.name);
        GetComponentInParent<BossStone>()?.UpdateVisual();
        return true;
    }
    /// <summary>Using the stand: with an item, the guardian power is taken.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !HaveAttachment()) return false;
        if (m_guardianPower != null && user is Player p) { p.SetGuardianPower(m_guardianPower.name); return true; }
        return false;
    }
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
}

public class BossStone : MonoBehaviour
{
    public ItemStand m_itemStand;
    public GameObject m_activeEffect;
    public string m_completedMessage = "";
    public string m_setsWorldKey = "";
    private void Awake() { if (m_itemStand == null) m_itemStand = GetComponentInChildren<ItemStand>(true); }
    public bool IsActivated() => m_itemStand != null && m_itemStand.HaveAttachment();
    public void UpdateVisual() { if (m_activeEffect != null) m_activeEffect.SetActive(IsActivated()); }
}

public class Trader : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public string m_name = "", m_tooltip = "", m_buyKey = "", m_incrementKey = "";
    }
    public string m_name = "Haldor";
    public float m_standRange = 15f;
    public List<TradeItem> m_items = new List<TradeItem>();
    public void Start() { }
    /// <summary>The game's stock: the items whose global key is set (or that need none).</summary>
    public List<TradeItem> GetAvailableItems()
        => m_items.Where(t => string.IsNullOrEmpty(t.m_requiredGlobalKey) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(t.m_requiredGlobalKey))).ToList();
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        StoreGui.instance?.Show(this);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public Trader m_trader;
    public List<Trader.TradeItem> m_itemList = new List<Trader.TradeItem>();
    private void Awake() { instance = this; }
    public static bool IsVisible() => instance != null && instance.m_trader != null;
    public void Show(Trader trader) { m_trader = trader; m_itemList = trader.GetAvailableItems(); }
    public void Hide() { m_trader = null; m_itemList.Clear(); }
}
