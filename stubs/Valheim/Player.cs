// Stand-in for the game's Player: plain; the local player's state, inventory, messages, teleport, guardian power,
// mounting, food, edge of the world, death and respawn as the game does them, without input, camera or animation.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public static Action<Player> m_onDeathHook;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_maxStamina = 100f, m_maxEitr;
    public float m_stamina = 100f;
    public float m_foodRegenTimer;
    public float m_ashlandsOceanHeatLevel;
    public float m_guardianPowerCooldown;
    public string m_guardianPower = "";
    public StatusEffect m_guardianSE;
    public bool m_godMode, m_ghostMode;
    public Skills m_skills;
    public string m_playerName = "Stranger";
    public long m_playerID = 12345678L;
    public readonly List<Food> m_foods = new List<Food>();
    public IDoodadController m_doodadController;
    private bool _teleporting;
    private float _teleportTimer;
    private Vector3 _teleportTarget;
    private Quaternion _teleportRot;
    public bool m_firstSpawn = true;
    public GameObject m_tombstone;

    public class Food { public string m_name; public ItemDrop.ItemData m_item; public float m_time, m_health, m_stamina, m_eitr; }

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
        if (m_skills != null) m_skills.m_player = this;
        m_faction = Faction.Players;
        m_name = "Human";
    }
    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }
    public void SetLocalPlayer() { m_localPlayer = this; }
    public static List<Player> GetAllPlayers() => s_players;
    public static Player GetClosestPlayer(Vector3 point, float maxRange) => s_players.Where(p => Vector3.Distance(p.transform.position, point) < maxRange).OrderBy(p => Vector3.Distance(p.transform.position, point)).FirstOrDefault();
    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players) => players.AddRange(s_players.Where(p => Vector3.Distance(p.transform.position, point) < range));
    public static bool IsPlayerInRange(Vector3 point, float range) => s_players.Any(p => Vector3.Distance(p.transform.position, point) < range);
    public static void MessageAllInRange(Vector3 point, float range, MessageHud.MessageType type, string msg, Sprite icon = null)
    {
        foreach (var p in s_players.Where(p => Vector3.Distance(p.transform.position, point) < range)) p.Message(type, msg, 0, icon);
    }

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public Skills GetSkills() => m_skills;
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer) MessageHud.instance?.ShowMessage(type, msg, amount, icon);
    }
    public void SetGodMode(bool godMode) => m_godMode = godMode;
    public bool InGodMode() => m_godMode;
    public void SetGhostMode(bool ghostmode) => m_ghostMode = ghostmode;
    public bool InGhostMode() => m_ghostMode;
    public float GetMaxStamina() => m_maxStamina;
    public float GetStamina() => m_stamina;
    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);
    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
    public bool IsTeleportable(bool allowAllItems = false) => allowAllItems || m_inventory.IsTeleportable();
    public bool IsTeleporting() => _teleporting;
    public bool InInterior() => transform.position.y > 4000f;

    private float _landedAt = float.NegativeInfinity;
    /// <summary>The game's teleport: refused until two seconds after the last landing; the player lands at the target after the area is loaded (a short wait here).</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || Time.time - _landedAt < 2f) return false;
        _teleporting = true;
        _teleportTimer = 0f;
        _teleportTarget = pos;
        _teleportRot = rot;
        return true;
    }
    private void UpdateTeleport(float dt)
    {
        if (!_teleporting) return;
        _teleportTimer += dt;
        if (_teleportTimer < 0.5f) return;
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(_teleportTarget) : _teleportTarget.y;
        transform.position = new Vector3(_teleportTarget.x, Mathf.Max(_teleportTarget.y, ground), _teleportTarget.z);
        transform.rotation = _teleportRot;
        if (m_body != null) m_body.velocity = Vector3.zero;
        _teleporting = false;
        _landedAt = Time.time;
    }

    public bool IsRiding() => m_doodadController is Sadle;
    public IDoodadController GetDoodadController() => m_doodadController;
    public void StartDoodadControl(IDoodadController shipControl) { m_doodadController = shipControl; }
    public void StopDoodadControl()
    {
        if (m_doodadController == null) return;
        var c = m_doodadController;
        m_doodadController = null;
        if (c.IsValid()) c.OnUseStop(this);
    }

    public string GetGuardianPowerName() => m_guardianPower;
    public void SetGuardianPower(string name)
    {
        m_guardianPower = name;
        m_guardianSE = ObjectDB.instance?.GetStatusEffect(name.GetStableHashCode());
    }
    public bool StartGuardianPower()
    {
        if (m_guardianSE == null || m_guardianPowerCooldown > 0f) return false;
        m_seman.AddStatusEffect(m_guardianSE.NameHash(), true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }

    /// <summary>
    /// In this stub, food is added with no limit on the number of food slots and no refusal of a
    /// food that is still active, unlike the game, which turns such food away.
    /// </summary>
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null || !inventory.GetAllItems().Contains(item)) return false;
        var se = item.m_shared.m_consumeStatusEffect;
        if (se != null)
        {
            if (m_seman.HaveStatusEffect(se.NameHash())) return false;
            m_seman.AddStatusEffect(se, true);
        }
        if (item.m_shared.m_food > 0f)
            m_foods.Add(new Food { m_name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name, m_item = item, m_time = item.m_shared.m_foodBurnTime, m_health = item.m_shared.m_food, m_stamina = item.m_shared.m_foodStamina, m_eitr = item.m_shared.m_foodEitr });
        inventory.RemoveItem(item, 1);
        return true;
    }
    /// <summary>The game's food total: the health, stamina and eitr of the foods eaten.</summary>
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = 25f; stamina = 50f; eitr = 0f;
        foreach (var f in m_foods) { hp += f.m_health; stamina += f.m_stamina; eitr += f.m_eitr; }
    }

    public AltBiome GetCurrentBiomeData() => WorldGenerator.instance?.GetBiomeData(transform.position.x, transform.position.z);
    public Heightmap.Biome GetCurrentBiome() => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(transform.position) : Heightmap.Biome.Meadows;

    /// <summary>The game's frame for the local player: teleport, food, stamina, guardian power, the edge of the world.</summary>
    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        UpdateTeleport(dt);
        if (IsDead()) return;
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
        foreach (var f in m_foods.ToList()) { f.m_time -= dt; if (f.m_time <= 0f) m_foods.Remove(f); }
        GetTotalFoodValue(out float hp, out float st, out float ei);
        SetMaxHealth(hp);
        m_maxStamina = st;
        float regen = 1f;
        m_seman.ModifyStaminaRegen(ref regen);
        AddStamina(5f * regen * dt);
        EdgeOfWorldKill(dt);
    }

    /// <summary>The game's edge: past 10,420 m the player is pushed back, below the world past 10,500 m he dies.</summary>
    public void EdgeOfWorldKill(float dt)
    {
        if (IsDead()) return;
        var p = transform.position;
        float d = new Vector2(p.x, p.z).magnitude;
        if (d > 10420f)
        {
            var back = -new Vector3(p.x, 0f, p.z).normalized;
            transform.position = p + back * 10f * dt;
        }
        if (d > 10500f && p.y < -500f)
        {
            var hit = new HitData { m_hitType = HitData.HitType.EdgeOfWorld };
            hit.m_damage.m_damage = 99999f;
            Damage(hit);
        }
    }

    public override void OnDeath()
    {
        m_dead = true;
        m_nview?.GetZDO()?.Set("dead", true);
        CreateTombStone();
        m_skills?.OnDeath();
        m_onDeathHook?.Invoke(this);
        m_seman.RemoveAllStatusEffects();
        m_foods.Clear();
        Game.instance?.RequestRespawn(10f);
    }
    /// <summary>The game's tombstone: the player's items move into it.</summary>
    public void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0) return;
        UnequipAllItems();
        var prefab = ZNetScene.instance?.GetPrefab("Player_tombstone");
        if (prefab == null) return;
        var go = Instantiate(prefab, transform.position, transform.rotation);
        var ts = go.GetComponent<TombStone>();
        ts?.Setup(m_playerName, m_playerID, m_inventory);
        m_inventory.RemoveAll();
        m_tombstone = go;
    }

    /// <summary>The player's saved data: custom data, the inventory's items and the skills.</summary>
    public void Load(ZPackage pkg)
    {
        int n = pkg.ReadInt();
        m_customData.Clear();
        for (int i = 0; i < n; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_inventory.RemoveAll();
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_inventory.AddItem(pkg.ReadString(), pkg.ReadInt(), pkg.ReadInt());
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++) { var t = (Skills.SkillType)pkg.ReadInt(); float level = pkg.ReadSingle(); if (m_skills != null) m_skills.GetSkill(t).m_level = level; }
    }
    /// <summary>
    /// In this stub, only custom data, the items that have a drop prefab, and the skill levels are
    /// written, in this order. The game's save also holds a version, health, known recipes and
    /// more, so a package from one cannot be read by the other.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (var kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        var items = m_inventory.GetAllItems().Where(i => i.m_dropPrefab != null).ToList();
        pkg.Write(items.Count);
        foreach (var it in items) { pkg.Write(it.m_dropPrefab.name); pkg.Write(it.m_stack); pkg.Write(it.m_quality); }
        var skills = m_skills != null ? m_skills.GetSkillList() : new List<Skills.Skill>();
        pkg.Write(skills.Count);
        foreach (var s in skills) { pkg.Write((int)s.m_type); pkg.Write(s.m_level); }
    }
}

public class TombStone : MonoBehaviour
{
    public Inventory m_inventory = new Inventory("Grave", null, 8, 4);
    public string m_ownerName = "";
    public long m_owner;
    public void Setup(string ownerName, long ownerUID, Inventory items)
    {
        m_ownerName = ownerName; m_owner = ownerUID;
        foreach (var it in items.GetAllItems().ToList()) m_inventory.AddItem(it.Clone());
    }
}
