// Stand-in for the game's characters and their parts (Character, Humanoid, HitData, SEMan, StatusEffect, SE_Stats,
// Skills, BaseAI, MonsterAI, Tameable, CharacterDrop, Ragdoll...): plain; health, damage, status effects and death as the
// game keeps them, no AI, animation or physics.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Keeps a character's health, damage, status effects, equipment and death in plain fields and ZDO
/// values. A hit goes from Character.Damage straight to RPC_Damage. RPC_Damage folds status-effect
/// resistances into the character's damage modifiers, scales each damage type and takes body armour
/// off for players, then subtracts the total from the health stored in the ZDO. When health reaches
/// zero, OnDeath spawns the death effects and either stores the loot roll in a ragdoll's ZDO or
/// drops it at once. SEMan keeps one clone per status-effect name hash and ticks it each
/// FixedUpdate, and Humanoid adds or removes equipment status effects to match the items in its
/// slots.
/// </summary>
public class HitData
{
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512, Physical = 31, Elemental = 224 }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public enum HitType : byte { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }

    [Serializable]
    public struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning;
        public DamageTypes Clone() => this;
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
        public void Add(DamageTypes o, int multiplier = 1)
        {
            m_damage += o.m_damage * multiplier; m_blunt += o.m_blunt * multiplier; m_slash += o.m_slash * multiplier; m_pierce += o.m_pierce * multiplier;
            m_chop += o.m_chop * multiplier; m_pickaxe += o.m_pickaxe * multiplier; m_fire += o.m_fire * multiplier; m_frost += o.m_frost * multiplier;
            m_lightning += o.m_lightning * multiplier; m_poison += o.m_poison * multiplier; m_spirit += o.m_spirit * multiplier;
        }
        /// <summary>The game's armour rule: below half the damage armour takes its full value, above it less.</summary>
        public static float ApplyArmor(float dmg, float ac)
        {
            float r = Mathf.Clamp01(dmg / (ac * 4f)) * dmg;
            return ac < dmg / 2f ? dmg - ac : r;
        }
        public void ApplyArmor(float ac)
        {
            if (ac <= 0f) return;
            float total = m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
            if (total <= 0f) return;
            float f = ApplyArmor(total, ac) / total;
            m_blunt *= f; m_slash *= f; m_pierce *= f; m_fire *= f; m_frost *= f; m_lightning *= f; m_poison *= f; m_spirit *= f;
        }
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public void Apply(List<DamageModPair> mods)
        {
            foreach (var m in mods)
                switch (m.m_type)
                {
                    case DamageType.Blunt: m_blunt = m.m_modifier; break;
                    case DamageType.Slash: m_slash = m.m_modifier; break;
                    case DamageType.Pierce: m_pierce = m.m_modifier; break;
                    case DamageType.Chop: m_chop = m.m_modifier; break;
                    case DamageType.Pickaxe: m_pickaxe = m.m_modifier; break;
                    case DamageType.Fire: m_fire = m.m_modifier; break;
                    case DamageType.Frost: m_frost = m.m_modifier; break;
                    case DamageType.Lightning: m_lightning = m.m_modifier; break;
                    case DamageType.Poison: m_poison = m.m_modifier; break;
                    case DamageType.Spirit: m_spirit = m.m_modifier; break;
                }
        }
        public DamageModifier GetModifier(DamageType type) => type switch
        {
            DamageType.Blunt => m_blunt, DamageType.Slash => m_slash, DamageType.Pierce => m_pierce, DamageType.Chop => m_chop,
            DamageType.Pickaxe => m_pickaxe, DamageType.Fire => m_fire, DamageType.Frost => m_frost, DamageType.Lightning => m_lightning,
            DamageType.Poison => m_poison, DamageType.Spirit => m_spirit, _ => DamageModifier.Normal
        };
        internal static float Factor(DamageModifier m) => m switch
        {
            DamageModifier.Resistant => 0.5f, DamageModifier.VeryResistant => 0.25f, DamageModifier.SlightlyResistant => 0.75f,
            DamageModifier.Weak => 1.5f, DamageModifier.VeryWeak => 2f, DamageModifier.SlightlyWeak => 1.25f,
            DamageModifier.Immune => 0f, DamageModifier.Ignore => 0f, _ => 1f
        };
        public void ApplyTo(ref DamageTypes d)
        {
            d.m_blunt *= Factor(m_blunt); d.m_slash *= Factor(m_slash); d.m_pierce *= Factor(m_pierce); d.m_chop *= Factor(m_chop);
            d.m_pickaxe *= Factor(m_pickaxe); d.m_fire *= Factor(m_fire); d.m_frost *= Factor(m_frost); d.m_lightning *= Factor(m_lightning);
            d.m_poison *= Factor(m_poison); d.m_spirit *= Factor(m_spirit);
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable, m_blockable, m_ranged, m_ignorePVP;
    public short m_toolTier;
    public float m_pushForce, m_backstabBonus = 1f, m_staggerMultiplier = 1f;
    public Vector3 m_point, m_dir;
    public int m_statusEffectHash;
    public float m_skillLevel;
    public short m_itemLevel;
    public HitType m_hitType;
    public float m_healthReturn;
    public float m_radius;
    public ZDOID m_attacker = ZDOID.None;
    internal Character _attacker;

    public void SetAttacker(Character attacker)
    {
        _attacker = attacker;
        m_attacker = attacker != null && attacker.m_nview != null && attacker.m_nview.GetZDO() != null ? attacker.m_nview.GetZDO().m_uid : ZDOID.None;
    }
    public Character GetAttacker()
    {
        if (_attacker != null) return _attacker;
        var go = ZNetScene.instance?.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public HitData Clone() => (HitData)MemberwiseClone();
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
        public bool m_inheritParentRotation, m_inheritParentScale, m_randomRotation, m_scale;
        public int m_variant = -1;
        public string m_childTransform = "";
    }
    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();
    public bool HasEffects() => m_effectPrefabs != null && m_effectPrefabs.Any(e => e.m_enabled && e.m_prefab != null);
    /// <summary>
    /// Only m_enabled, m_prefab and m_attach are read here. Every enabled prefab spawns at the
    /// given position and rotation, and the scale and variant arguments and each entry's rotation,
    /// scale, variant and child-transform settings are ignored, whereas the game's effect lists
    /// apply them.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var list = new List<GameObject>();
        foreach (var e in m_effectPrefabs)
        {
            if (!e.m_enabled || e.m_prefab == null) continue;
            var go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent);
            list.Add(go);
        }
        return list.ToArray();
    }
}
[Serializable] public class EffectListSerializable { }

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public bool m_flashIcon;
    public string m_tooltip = "";
    public string m_repeatMessage = "";
    public string m_startMessage = "";
    public string m_stopMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public float m_ttl;
    public float m_cooldown;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
    public float m_time;
    public Character m_character;
    protected int m_nameHash;

    public int NameHash() { if (m_nameHash == 0) m_nameHash = name.GetStableHashCode(); return m_nameHash; }
    public virtual StatusEffect Clone() { var c = UnityEngine.Object.Instantiate(this); c.name = name; return c; }
    public virtual void Setup(Character character) { m_character = character; m_time = 0f; }
    public virtual void SetAttacker(Character attacker) { }
    public virtual void SetLevel(int itemLevel, float skillLevel) { }
    public virtual void ResetTime() { m_time = 0f; }
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void Stop() { }
    public virtual string GetIconText() => m_ttl > 0f ? Mathf.CeilToInt(m_ttl - m_time).ToString() : "";
    public virtual string GetTooltipString() => m_tooltip;
    public float GetRemaningTime() => m_ttl - m_time;
    public float GetDuration() => m_time;
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyEitrRegen(ref float eitrRegen) { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void OnDamaged(HitData hit, Character attacker) { }
}

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_runStaminaDrainModifier, m_jumpStaminaUseModifier, m_attackStaminaUseModifier, m_dodgeStaminaUseModifier;
    public float m_speedModifier;
    public float m_damageModifier = 1f;
    public Skills.SkillType m_modifyAttackSkill;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public override void ModifyHealthRegen(ref float regenMultiplier) => regenMultiplier *= m_healthRegenMultiplier;
    public override void ModifyStaminaRegen(ref float staminaRegen) => staminaRegen *= m_staminaRegenMultiplier;
    public override void ModifyEitrRegen(ref float eitrRegen) => eitrRegen *= m_eitrRegenMultiplier;
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) => speed += baseSpeed * m_speedModifier;
    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (m_damageModifier != 1f && (m_modifyAttackSkill == Skills.SkillType.All || m_modifyAttackSkill == skill)) hitData.m_damage.Modify(m_damageModifier);
    }
}

public class SEMan
{
    private readonly Character _character;
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public SEMan(Character character) { _character = character; }
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = -1)
    {
        var se = ObjectDB.instance?.GetStatusEffect(nameHash);
        return se == null ? null : AddStatusEffect(se, resetTime, itemLevel, skillLevel);
    }
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        var have = GetStatusEffect(statusEffect.NameHash());
        if (have != null) { if (resetTime) have.ResetTime(); return have; }
        var se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(_character);
        se.SetLevel(itemLevel, skillLevel);
        return se;
    }
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        var se = GetStatusEffect(nameHash);
        if (se == null) return false;
        se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se != null && RemoveStatusEffect(se.NameHash(), quiet);
    public void RemoveAllStatusEffects(bool quiet = false) { foreach (var se in m_statusEffects.ToList()) se.Stop(); m_statusEffects.Clear(); }
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public bool HaveStatusEffect(string name) => HaveStatusEffect(name.GetStableHashCode());
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToList())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) { se.Stop(); m_statusEffects.Remove(se); }
        }
    }
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (var se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, _character, dir);
    }
    public void ModifyHealthRegen(ref float m) { foreach (var se in m_statusEffects) se.ModifyHealthRegen(ref m); }
    public void ModifyStaminaRegen(ref float m) { foreach (var se in m_statusEffects) se.ModifyStaminaRegen(ref m); }
    public void ModifyEitrRegen(ref float m) { foreach (var se in m_statusEffects) se.ModifyEitrRegen(ref m); }
    public void ModifyAttack(Skills.SkillType skill, ref HitData hit) { foreach (var se in m_statusEffects) se.ModifyAttack(skill, ref hit); }
    public void ApplyDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (var se in m_statusEffects) if (se is SE_Stats s) mods.Apply(s.m_mods);
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Ride = 110, All = 999 }
    [Serializable]
    public class SkillDef { public SkillType m_skill; public float m_increseStep = 1f; }
    public class Skill
    {
        public SkillDef m_info;
        public SkillType m_type;
        public float m_level;
        public float m_accumulator;
        public Skill(SkillType type) { m_type = type; m_info = new SkillDef { m_skill = type }; }
    }
    public Player m_player;
    public float m_DeathLowerFactor = 0.05f;
    public readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    public Skill GetSkill(SkillType t) { if (!m_skillData.TryGetValue(t, out var s)) m_skillData[t] = s = new Skill(t); return s; }
    public float GetSkillLevel(SkillType t) => GetSkill(t).m_level;
    public List<Skill> GetSkillList() => m_skillData.Values.ToList();
    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        foreach (SkillType t in Enum.GetValues(typeof(SkillType)))
            if (t.ToString().ToLowerInvariant() == name.ToLowerInvariant()) { var s = GetSkill(t); s.m_level = Mathf.Clamp(s.m_level + value, 0f, 100f); }
    }
    /// <summary>The game's death rule: every skill loses a share of its level.</summary>
    public void OnDeath()
    {
        foreach (var s in m_skillData.Values) s.m_level -= s.m_level * m_DeathLowerFactor;
    }
}

public class Character : MonoBehaviour, Hoverable, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }
    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public int m_bossOrder;
    public bool m_dontHideBossHud;
    public string m_bossEvent = "";
    public string m_defeatSetGlobalKey = "";
    public float m_health = 10f;
    public float m_crouchSpeed = 2f, m_walkSpeed = 5f, m_speed = 10f, m_turnSpeed = 300f, m_runSpeed = 20f, m_runTurnSpeed = 300f;
    public float m_flySlowSpeed = 5f, m_flyFastSpeed = 12f, m_flyTurnSpeed = 12f;
    public float m_acceleration = 1f, m_jumpForce = 10f, m_swimSpeed = 2f;
    public bool m_flying, m_tolerateWater = true, m_tolerateFire, m_tolerateSmoke = true, m_tolerateTar;
    public float m_heatCooldownBase = 1f;
    public float m_lavaHeatLevel;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public EffectList m_critHitEffects = new EffectList();
    public Rigidbody m_body;
    public ZNetView m_nview;
    public SEMan m_seman;
    public GameObject m_visual;
    public int m_level = 1;
    public bool m_dead;
    public Action m_onDeath;
    public Action<float, Character> m_onDamaged;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_seman = new SEMan(this);
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            var zdo = m_nview.GetZDO();
            if (zdo.GetFloat(ZDOVars.s_health, -1f) < 0f) zdo.Set(ZDOVars.s_health, GetMaxHealth());
            m_level = zdo.GetInt(ZDOVars.s_level, m_level);
        }
    }
    public virtual void OnDestroy() => s_characters.Remove(this);
    public static List<Character> GetAllCharacters() => s_characters;

    public virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || IsDead()) return;
        float dt = Time.fixedDeltaTime;
        m_seman?.Update(dt);
        UpdateLava(dt);
    }
    public float m_heatBuildupBase = 1.5f;
    /// <summary>The game's lava heat: on lava it builds up, elsewhere it cools down by the base rate.</summary>
    public void UpdateLava(float dt)
    {
        if (ZoneSystem.instance != null && ZoneSystem.instance.IsLava(transform.position)) m_lavaHeatLevel = Mathf.Min(1f, m_lavaHeatLevel + dt * m_heatBuildupBase);
        else m_lavaHeatLevel = Mathf.Max(0f, m_lavaHeatLevel - dt * m_heatCooldownBase);
    }

    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public virtual bool IsTamed() => GetComponent<Tameable>() is Tameable t && t.IsTamed();
    public virtual bool IsDead() => m_dead;
    /// <summary>
    /// Always true in this stub, unlike the game, which reports whether the character is actually
    /// touching the ground.
    /// </summary>
    public bool IsOnGround() => true;
    /// <summary>
    /// The trailing false makes this always false in this stub, unlike the game, which compares the
    /// character's position with the water level.
    /// </summary>
    public bool InWater() => transform.position.y < 30f - 0.5f && false;
    public virtual string GetHoverText() => m_name;
    public virtual string GetHoverName() => Localization.instance.Localize(m_name);
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * 1f;
    public SEMan GetSEMan() => m_seman;
    public int GetLevel() => m_level;
    public void SetLevel(int level) { m_level = level; m_nview?.GetZDO()?.Set(ZDOVars.s_level, level); SetMaxHealth(m_health * level); }
    public float GetMaxHealth() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat("max_health", m_health) : m_health;
    public virtual void SetMaxHealth(float health) { m_nview?.GetZDO()?.Set("max_health", health); if (GetHealth() > health) SetHealth(health); }
    public float GetHealth() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : m_health;
    public float GetHealthPercentage() => GetHealth() / Mathf.Max(1f, GetMaxHealth());
    public virtual void SetHealth(float health)
    {
        m_nview?.GetZDO()?.Set(ZDOVars.s_health, Mathf.Min(health, GetMaxHealth()));
        if (health <= 0f && !IsDead()) OnDeath();
    }
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead()) return;
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }
    public HitData.DamageModifiers GetDamageModifiers()
    {
        var mods = m_damageModifiers;
        m_seman?.ApplyDamageMods(ref mods);
        return mods;
    }

    /// <summary>A hit on this character: it goes to the owner's RPC_Damage (the same process here).</summary>
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        RPC_Damage(ZDOMan.GetSessionID(), hit);
    }
    /// <summary>
    /// Fewer steps than the game: the hit's dodgeable, blockable, backstab and stagger fields are
    /// never read here, so there is no blocking, dodging, backstab bonus or stagger.
    /// </summary>
    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead() || m_nview == null || !m_nview.IsValid()) return;
        var attacker = hit.GetAttacker();
        var mods = GetDamageModifiers();
        mods.ApplyTo(ref hit.m_damage);
        if (this is Player p) hit.m_damage.ApplyArmor(p.GetBodyArmor());
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
        if (hit.m_statusEffectHash != 0 && !IsDead())
        {
            var se = m_seman.AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel, hit.m_skillLevel);
            if (se != null && attacker != null) se.SetAttacker(attacker);
        }
        foreach (var se in m_seman.m_statusEffects.ToList()) se.OnDamaged(hit, attacker);
    }
    /// <summary>
    /// showDamageText, triggerEffects and mod are ignored, and m_hitEffects is never spawned in
    /// this stub, while the game shows damage text and plays hit effects.
    /// </summary>
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        float total = hit.GetTotalDamage();
        if (this is Player pl && pl.m_godMode) total = 0f;
        float health = GetHealth() - total;
        m_nview?.GetZDO()?.Set(ZDOVars.s_health, health);
        m_onDamaged?.Invoke(total, hit.GetAttacker());
        if (health <= 0f && !IsDead()) OnDeath();
    }

    /// <summary>The game's death: effects, the defeat key, the object removed.</summary>
    public virtual void OnDeath()
    {
        m_dead = true;
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey)) ZoneSystem.instance?.SetGlobalKey(m_defeatSetGlobalKey);
        var drop = GetComponent<CharacterDrop>();
        bool ragdoll = false;
        foreach (var go in m_deathEffects?.Create(transform.position, transform.rotation, transform) ?? Array.Empty<GameObject>())
        {
            var r = go.GetComponent<Ragdoll>();
            if (r == null) continue;
            go.transform.localScale = transform.localScale;
            r.Setup(m_body != null ? m_body.velocity : Vector3.zero, 0f, 0f, 0f, drop, m_level, IsTamed());
            ragdoll = true;
        }
        // With a corpse the loot waits in it; without one it drops at once.
        if (!ragdoll) drop?.OnDeath();
        m_onDeath?.Invoke();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.z)); }
    public virtual void OnDamaged(HitData hit) { }
}

public interface IDestructible { }

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet { public string m_name = ""; public GameObject[] m_items = Array.Empty<GameObject>(); }
    public GameObject[] m_defaultItems = Array.Empty<GameObject>();
    public GameObject[] m_randomWeapon = Array.Empty<GameObject>();
    public GameObject[] m_randomArmor = Array.Empty<GameObject>();
    public GameObject[] m_randomShield = Array.Empty<GameObject>();
    public ItemSet[] m_randomSets = Array.Empty<ItemSet>();
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem;
    public VisEquipment m_visEquipment;
    public Attack m_currentAttack;
    public ItemDrop.ItemData m_unarmedWeapon;

    public override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        if (m_inventory == null) m_inventory = new Inventory("Inventory", null, 8, 4);
    }
    /// <summary>The game's start of a creature: its owner gives it its default items, one random weapon, shield and set, and equips them.</summary>
    public void Start()
    {
        if (IsPlayer() || !IsOwner()) return;
        var give = new List<GameObject>(m_defaultItems ?? Array.Empty<GameObject>());
        foreach (var pool in new[] { m_randomWeapon, m_randomShield })
            if (pool != null && pool.Length > 0) give.Add(pool[UnityEngine.Random.Range(0, pool.Length)]);
        if (m_randomSets != null && m_randomSets.Length > 0) give.AddRange(m_randomSets[UnityEngine.Random.Range(0, m_randomSets.Length)].m_items ?? Array.Empty<GameObject>());
        foreach (var prefab in give) EquipItem(m_inventory.AddItem(prefab, 1));
    }
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem ?? m_unarmedWeapon;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem);
    public virtual bool StartAttack(Character target, bool secondaryAttack) => GetCurrentWeapon() != null;

    /// <summary>The game's equip: the item goes to its slot by type and the model shows it.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon: case ItemDrop.ItemData.ItemType.Torch: case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, false); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon: case ItemDrop.ItemData.ItemType.Bow: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false);
                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) m_rightItem = item; else m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }
    public void UnequipAllItems()
    {
        foreach (var it in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem }) UnequipItem(it, false);
    }
    public float GetBodyArmor()
    {
        float a = 0f;
        foreach (var it in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem }) if (it != null) a += it.GetArmor();
        return a;
    }
    protected void SetupEquipment()
    {
        if (m_visEquipment == null) return;
        m_visEquipment.SetRightItem(m_rightItem?.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name : "");
        m_visEquipment.SetLeftItem(m_leftItem?.m_dropPrefab != null ? m_leftItem.m_dropPrefab.name : "");
        m_visEquipment.SetChestItem(m_chestItem?.m_dropPrefab != null ? m_chestItem.m_dropPrefab.name : "");
        m_visEquipment.SetLegItem(m_legItem?.m_dropPrefab != null ? m_legItem.m_dropPrefab.name : "");
        m_visEquipment.SetShoulderItem(m_shoulderItem?.m_dropPrefab != null ? m_shoulderItem.m_dropPrefab.name : "");
        m_visEquipment.SetHelmetItem(m_helmetItem?.m_dropPrefab != null ? m_helmetItem.m_dropPrefab.name : "");
        m_visEquipment.UpdateEquipmentVisuals();
        UpdateEquipmentStatusEffects();
    }
    private readonly HashSet<StatusEffect> _equipEffects = new HashSet<StatusEffect>();
    /// <summary>The game's equipment effects: each worn item's own, and a set's once enough of its pieces are worn.</summary>
    public void UpdateEquipmentStatusEffects()
    {
        var worn = new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem }.Where(i => i != null).ToList();
        var want = new HashSet<StatusEffect>(worn.Select(i => i.m_shared.m_equipStatusEffect).Where(e => e != null));
        foreach (var set in worn.Where(i => !string.IsNullOrEmpty(i.m_shared.m_setName)).GroupBy(i => i.m_shared.m_setName))
        {
            var first = set.First().m_shared;
            if (set.Count() >= first.m_setSize && first.m_setStatusEffect != null) want.Add(first.m_setStatusEffect);
        }
        foreach (var se in _equipEffects.Where(e => !want.Contains(e)).ToList()) { m_seman.RemoveStatusEffect(se.NameHash(), true); _equipEffects.Remove(se); }
        foreach (var se in want.Where(e => !_equipEffects.Contains(e)).ToList()) { m_seman.AddStatusEffect(se); _equipEffects.Add(se); }
    }
}

public class Attack { public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile } public AttackType m_attackType; public GameObject m_spawnOnTrigger; public string m_attackAnimation = ""; public float m_damageMultiplier = 1f; public GameObject m_attackProjectile; public EffectList m_hitEffect = new EffectList(); public EffectList m_triggerEffect = new EffectList(); }

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f, m_viewAngle = 90f, m_hearRange = 9999f;
    public bool m_huntPlayer;
    public Character m_character;
    public ZNetView m_nview;
    protected virtual void Awake() { m_character = GetComponent<Character>(); m_nview = GetComponent<ZNetView>(); }
    public void SetHuntPlayer(bool hunt) { m_huntPlayer = hunt; m_nview?.GetZDO()?.Set("huntplayer", hunt); }
    public bool HuntPlayer() => m_huntPlayer;
    /// <summary>
    /// IsAlerted is fixed at false and SetAlerted below has an empty body in this stub, unlike the
    /// game, which stores and reports the creature's alert state.
    /// </summary>
    public virtual bool IsAlerted() => false;
    public void SetAlerted(bool alert) { }
}

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public bool m_enableHuntPlayer;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public GameObject m_follow;
    public Character m_targetCreature;
    public bool m_eventCreature, m_despawnInDay;
    public GameObject GetFollowTarget() => m_follow;
    public void SetTarget(Character target) => m_targetCreature = target;
    public void SetEventCreature(bool eventCreature) { m_eventCreature = eventCreature; m_nview?.GetZDO()?.Set("EventCreature", eventCreature); }
    public void SetDespawnInDay(bool despawn) { m_despawnInDay = despawn; m_nview?.GetZDO()?.Set("DespawnInDay", despawn); }
    public void SetFollowTarget(GameObject go) => m_follow = go;
}

public class AnimalAI : BaseAI { }

public class Tameable : MonoBehaviour, Interactable
{
    public float m_tamingTime = 1800f;
    public float m_fedDuration = 30f;
    public bool m_startsTamed, m_dropSaddleOnDeath = true;
    public Sadle m_saddle;
    public ItemDrop m_saddleItem;
    public bool m_commandable;
    private ZNetView _nview;
    private void Awake() { _nview = GetComponent<ZNetView>(); }
    public bool IsTamed() => _nview != null && _nview.GetZDO() != null && _nview.GetZDO().GetBool(ZDOVars.s_tamed, false);
    public void Tame() { _nview?.GetZDO()?.Set(ZDOVars.s_tamed, true); }
    public bool HaveSaddle() => _nview != null && _nview.GetZDO() != null && _nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false);
    /// <summary>
    /// Interact and UseItem always return false in this stub, unlike the game, where they handle
    /// interacting with the tamed creature and putting on a saddle.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Procreation : MonoBehaviour { public GameObject m_offspring; public float m_updateInterval = 10f; }
public class Growup : MonoBehaviour { public GameObject m_grownPrefab; public float m_growTime = 60f; }
public class CharacterTimedDestruction : MonoBehaviour { public float m_timeoutMin = 1f, m_timeoutMax = 1f; }
public class TimedDestruction : MonoBehaviour { public float m_timeout = 1f; public bool m_triggerOnAwake; }

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer, m_levelMultiplier = true, m_dontScale;
    }
    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();
    public bool m_dropsEnabled = true;

    public void OnDeath()
    {
        if (!m_dropsEnabled) return;
        DropItems(GenerateDropList(), transform.position + m_spawnOffset, 0.5f, false);
    }
    /// <summary>The game's loot roll: each drop by its chance, an amount in its range.</summary>
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        foreach (var d in m_drops)
        {
            if (d.m_prefab == null || UnityEngine.Random.value > d.m_chance) continue;
            int n = UnityEngine.Random.Range(d.m_amountMin, Math.Max(d.m_amountMin, d.m_amountMax) + 1);
            if (n > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, n));
        }
        return list;
    }
    /// <summary>The game drops one object per unit.</summary>
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea, bool cheated)
    {
        foreach (var kv in drops)
            for (int i = 0; i < kv.Value; i++)
            {
                var pos = centerPos + UnityEngine.Random.insideUnitSphere * dropArea;
                var go = UnityEngine.Object.Instantiate(kv.Key, pos, Quaternion.identity);
                var drop = go.GetComponent<ItemDrop>();
                if (drop != null) drop.m_itemData.m_worldLevel = (byte)Game.m_worldLevel;
            }
    }
}

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    public bool m_float;
    public EffectList m_removeEffect = new EffectList();
    public ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    public void Start() { Invoke(nameof(DestroyNow), m_ttl); }
    /// <summary>The dying character hands on its speed, colour and loot: the loot is rolled now and kept in the corpse's ZDO.</summary>
    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop, int level = 1, bool tamed = false)
    {
        if (characterDrop == null || m_nview?.GetZDO() == null) return;
        var loot = characterDrop.GenerateDropList();
        var zdo = m_nview.GetZDO();
        zdo.Set("drops", loot.Count);
        for (int i = 0; i < loot.Count; i++) { zdo.Set("drop_hash" + i, loot[i].Key.name.GetStableHashCode()); zdo.Set("drop_amount" + i, loot[i].Value); }
    }
    /// <summary>The corpse goes: its loot drops where it lies.</summary>
    public void DestroyNow()
    {
        var zdo = m_nview?.GetZDO();
        if (zdo != null && ZNetScene.instance != null)
        {
            var loot = new List<KeyValuePair<GameObject, int>>();
            for (int i = 0; i < zdo.GetInt("drops", 0); i++)
            {
                var prefab = ZNetScene.instance.GetPrefab(zdo.GetInt("drop_hash" + i, 0));
                if (prefab != null) loot.Add(new KeyValuePair<GameObject, int>(prefab, zdo.GetInt("drop_amount" + i, 1)));
            }
            zdo.Set("drops", 0);
            CharacterDrop.DropItems(loot, transform.position + Vector3.up * 0.5f, 0.5f, false);
        }
        m_removeEffect?.Create(transform.position, transform.rotation);
        if (ZNetScene.instance != null && GetComponent<ZNetView>() != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class Aoe : MonoBehaviour { public HitData.DamageTypes m_damage; public float m_radius = 4f; public float m_ttl = 4f; }

public class EffectArea : MonoBehaviour
{
    [Flags] public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }
    public Type m_type = Type.None;
    public string m_statusEffect = "";
    public float m_radius = 3f;
    public static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    private void Awake() { s_allAreas.Add(this); var col = GetComponent<SphereCollider>(); if (col != null) m_radius = col.radius * transform.lossyScale.x; }
    private void OnDestroy() => s_allAreas.Remove(this);
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
        => s_allAreas.FirstOrDefault(a => a != null && a.isActiveAndEnabled && (a.m_type & type) != 0 && Vector3.Distance(a.transform.position, p) <= a.m_radius + radius);
}
