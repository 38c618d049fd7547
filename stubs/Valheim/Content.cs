// Stand-in for the game's content: the vanilla prefabs, items, status effects, environments, events and locations that
// the mod looks up by name, as blank placeholders carrying only the components and values the mod reads.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class Content
{
    public static readonly List<GameObject> NetPrefabs = new List<GameObject>();
    public static readonly List<GameObject> OtherPrefabs = new List<GameObject>();
    public static readonly List<GameObject> Items = new List<GameObject>();
    public static readonly List<StatusEffect> StatusEffects = new List<StatusEffect>();
    public static readonly List<Recipe> Recipes = new List<Recipe>();
    public static readonly List<ZoneSystem.ZoneVegetation> Vegetation = new List<ZoneSystem.ZoneVegetation>();
    public static readonly List<ZoneSystem.ZoneLocation> Locations = new List<ZoneSystem.ZoneLocation>();
    public static readonly List<EnvSetup> Environments = new List<EnvSetup>();
    public static readonly List<BiomeEnvSetup> BiomeEnvironments = new List<BiomeEnvSetup>();
    public static readonly List<RandomEvent> Events = new List<RandomEvent>();
    public static GameObject PlayerPrefab;
    private static GameObject _assets;
    /// <summary>Where the start temple stands in the stand-in world.</summary>
    public static readonly Vector3 TemplePosition = new Vector3(40f, 0f, -30f);

    /// <summary>A blank prefab: a project asset that is never woken, with a ZNetView when it is networked.</summary>
    public static GameObject Prefab(string name, bool net = true, params Type[] components)
    {
        if (_assets == null) { _assets = new GameObject("_ContentAssets"); _assets.SetActive(false); }
        var go = new GameObject(name);
        go.transform.SetParent(_assets.transform, false);
        if (net) go.AddComponent<ZNetView>();
        foreach (var t in components) go.AddComponent(t);
        (net ? NetPrefabs : OtherPrefabs).Add(go);
        return go;
    }

    /// <summary>A blank item: its ItemDrop with the game's shared values, in ObjectDB and the scene.</summary>
    public static GameObject Item(string name, string token, ItemDrop.ItemData.ItemType type, int maxStack = 1, float weight = 1f)
    {
        var go = Prefab(name, true, typeof(Rigidbody), typeof(ItemDrop));
        var s = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        s.m_name = token; s.m_itemType = type; s.m_maxStackSize = maxStack; s.m_weight = weight;
        s.m_icons = new[] { Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f)) };
        Items.Add(go);
        return go;
    }

    private static Material Mat(string shader, Color color, bool emission = false)
    {
        var m = new Material(Shader.Find(shader)) { name = shader.Replace('/', '_') };
        m.color = color;
        if (emission) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", color); }
        return m;
    }
    private static Mesh Cube(float size)
    {
        var h = size / 2f;
        // The mesh has only two opposite corners and no triangles, so it draws nothing, unlike a
        // real model. It carries just its bounds: a box size wide, standing from y 0 up to size.
        var mesh = new Mesh { name = "cube", vertices = new[] { new Vector3(-h, 0, -h), new Vector3(h, size, h) } };
        mesh.RecalculateBounds();
        return mesh;
    }
    /// <summary>A child object with components.</summary>
    public static GameObject Child(GameObject parent, string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        foreach (var t in components) go.AddComponent(t);
        return go;
    }
    private static GameObject Model(GameObject parent, string name, Color color, float size = 1f)
    {
        var go = Child(parent, name, typeof(MeshFilter), typeof(MeshRenderer));
        go.GetComponent<MeshFilter>().sharedMesh = Cube(size);
        go.GetComponent<MeshRenderer>().sharedMaterial = Mat("Custom/Piece", color, true);
        return go;
    }
    /// <summary>A particle effect: a system and its renderer with a material of the named shader.</summary>
    private static GameObject Particles(GameObject parent, string name, string shader)
    {
        var go = Child(parent, name, typeof(ParticleSystem), typeof(ParticleSystemRenderer));
        go.GetComponent<ParticleSystemRenderer>().sharedMaterial = Mat(shader, Color.white);
        return go;
    }

    /// <summary>A creature: its body with the bones the game's rigs name, its character and AI, and its loot table.</summary>
    private static GameObject Creature(string name, string token, float health, string weapon = null, bool boss = false, Character.Faction faction = Character.Faction.Undead, float scale = 1f)
    {
        var go = Prefab(name, true, typeof(Rigidbody), typeof(CapsuleCollider), typeof(VisEquipment), weapon != null ? typeof(Humanoid) : typeof(Character), typeof(MonsterAI), typeof(CharacterDrop));
        go.transform.localScale = Vector3.one * scale;
        var c = go.GetComponent<Character>();
        c.m_name = token; c.m_health = health; c.m_boss = boss; c.m_faction = faction;
        if (boss) c.m_defeatSetGlobalKey = "defeated_" + name.ToLowerInvariant();
        var visual = Child(go, "Visual");
        var body = Child(visual, "body", typeof(SkinnedMeshRenderer));
        body.GetComponent<SkinnedMeshRenderer>().sharedMaterial = Mat("Custom/Creature", new Color(0.6f, 0.55f, 0.5f));
        body.GetComponent<SkinnedMeshRenderer>().sharedMesh = Cube(2f);
        var eyes = Child(visual, "eyes", typeof(MeshRenderer));
        eyes.GetComponent<MeshRenderer>().sharedMaterial = Mat("Custom/Creature", Color.yellow, true);
        var hip = Child(visual, "Hip");
        var spine = Child(hip, "Spine"); var s1 = Child(spine, "Spine1"); var s2 = Child(s1, "Spine2"); var s3 = Child(s2, "Spine3");
        var head = Child(s3, "Head"); Child(head, "head");
        var tail = hip;
        for (int i = 1; i <= 4; i++) tail = Child(tail, "Tail" + i);
        body.GetComponent<SkinnedMeshRenderer>().rootBone = hip.transform;
        var vis = go.GetComponent<VisEquipment>();
        vis.m_helmet = head.transform; vis.m_rightHand = Child(s3, "RightHand").transform; vis.m_leftHand = Child(s3, "LeftHand").transform;
        if (weapon != null) go.GetComponent<Humanoid>().m_defaultItems = new[] { Items.First(i => i.name == weapon) };
        var corpse = Prefab(name + "_ragdoll", true, typeof(Ragdoll));
        Model(corpse, "body", new Color(0.4f, 0.4f, 0.4f), 2f);
        c.m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = corpse }, new EffectList.EffectData { m_prefab = Prefab("vfx_" + name + "_death", false) } };
        return go;
    }

    /// <summary>A weapon or armour piece with the game's type, animation and values; an "attach" model child.</summary>
    private static GameObject Gear(string name, ItemDrop.ItemData.ItemType type, ItemDrop.ItemData.AnimationState anim, float value, Skills.SkillType skill = Skills.SkillType.Swords)
    {
        var go = Item(name, "$item_" + name.ToLowerInvariant(), type, 1, 2f);
        var s = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        s.m_animationState = anim; s.m_skillType = skill;
        bool armour = type is ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder or ItemDrop.ItemData.ItemType.Shield;
        if (armour) { s.m_armor = value; s.m_armorPerLevel = value / 20f; s.m_blockPower = type == ItemDrop.ItemData.ItemType.Shield ? value * 2f : 0f; s.m_damages = default; }
        else { s.m_damages.m_slash = value; s.m_damagesPerLevel.m_slash = value / 20f; s.m_armor = 0f; }
        s.m_useDurability = true;
        var attach = Child(go, "attach");
        Model(attach, "default", Color.gray, 0.8f);
        if (type is ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder)
            Child(go, "attach_skin", typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>().sharedMaterial = Mat("Custom/Player", Color.gray);
        return go;
    }
    /// <summary>The FrostFire variant of a piece: its "Burny vfx" flame under attach/default.</summary>
    private static void FrostFire(GameObject gear)
    {
        var s = gear.GetComponent<ItemDrop>().m_itemData.m_shared;
        var go = Gear(gear.name + "_FrostFire", s.m_itemType, s.m_animationState, s.m_armor > 0 ? s.m_armor : s.m_damages.m_slash, s.m_skillType);
        var flame = Particles(go.transform.Find("attach/default").gameObject, "Burny vfx", "Custom/Gradient_Fire");
        flame.GetComponent<ParticleSystem>().main.startColor = new Color(0.4f, 0.7f, 1f, 1f);
        Particles(go.transform.Find("attach").gameObject, "UpgraderGlow", "Custom/Gradient_Glow");
    }
    private static GameObject Piece(string name, string token, params Type[] components)
    {
        var go = Prefab(name, true, components.Concat(new[] { typeof(Piece), typeof(WearNTear) }).ToArray());
        go.GetComponent<Piece>().m_name = token;
        Model(go, "model", new Color(0.4f, 0.35f, 0.3f), 2f);
        return go;
    }
    private static GameObject Fire(string name, string token, float maxFuel)
    {
        var go = Piece(name, token, typeof(Fireplace));
        var f = go.GetComponent<Fireplace>();
        f.m_name = token; f.m_maxFuel = maxFuel; f.m_startFuel = 1f; f.m_secPerFuel = 5000f;
        f.m_fuelItem = Items.First(i => i.name == "Wood").GetComponent<ItemDrop>();
        var on = Child(go, "_enabled");
        f.m_enabledObject = on;
        var area = Child(on, "FireArea", typeof(SphereCollider), typeof(EffectArea));
        area.GetComponent<SphereCollider>().radius = 3f;
        area.GetComponent<EffectArea>().m_type = EffectArea.Type.Fire | EffectArea.Type.Heat;
        area.GetComponent<EffectArea>().m_radius = 3f;
        Child(on, "light", typeof(Light));
        return go;
    }

    public static void Build()
    {
        if (PlayerPrefab != null) return;
        // Materials and loot.
        foreach (var (n, max, w) in new[] { ("Wood", 50, 2f), ("Stone", 50, 2f), ("Resin", 100, 0.3f), ("Ectoplasm", 50, 0.3f), ("Ruby", 50, 0.1f),
            ("IronOre", 30, 5f), ("Iron", 30, 1f), ("GoblinTotem", 50, 1f), ("RoyalJelly", 50, 0.5f), ("BlackCore", 50, 1f), ("MoltenCore", 50, 2f),
            ("SurtlingCore", 50, 1f), ("FrozenKingDrop", 1, 1f), ("GemstoneRed", 50, 1f), ("Carapace", 50, 1f), ("CharredBone", 50, 0.5f), ("Bloodbag", 50, 0.3f),
            ("Feathers", 100, 0.1f), ("HareMeat", 20, 0.5f), ("AsksvinMeat", 20, 0.5f), ("Silver", 30, 1f), ("BlackMetal", 30, 1f), ("Eitr", 50, 1f), ("FlametalNew", 30, 1f), ("Flint", 50, 1f) })
            Item(n, "$item_" + n.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Material, max, w);
        foreach (var t in new[] { "TrophyDraugrElite", "TrophySeekerQueen", "TrophyCharredMelee", "TrophyJotunWitch", "TrophyWraith", "TrophyFader" })
            Item(t, "$item_" + t.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Trophy, 20, 2f);

        // Weapons and armour: the tier-9 bases with their FrostFire variants, and the models of the later tiers.
        var I = ItemDrop.ItemData.ItemType.OneHandedWeapon; var II = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        var A = ItemDrop.ItemData.AnimationState.OneHanded;
        var kinds = new (string[] names, ItemDrop.ItemData.ItemType type, ItemDrop.ItemData.AnimationState anim, float value, Skills.SkillType skill)[]
        {
            (new[] { "SwordGold", "SwordMistwalker", "SwordDyrnwyn", "SwordNiedhoggBlood", "SwordIron", "SwordSilver", "SwordBlackmetal" }, I, A, 90f, Skills.SkillType.Swords),
            (new[] { "AxeGold", "AxeJotunBane", "AxeBlackMetal", "AxeIron" }, I, A, 85f, Skills.SkillType.Axes),
            (new[] { "MaceGold", "MaceNeedle", "MaceEldner", "MaceEldnerBlood" }, I, A, 85f, Skills.SkillType.Clubs),
            (new[] { "SpearGold", "SpearCarapace", "SpearSplitner", "SpearSplitner_Blood" }, I, A, 80f, Skills.SkillType.Spears),
            (new[] { "KnifeGold", "KnifeChitin", "KnifeBlackMetal", "KnifeSilver" }, I, ItemDrop.ItemData.AnimationState.Knives, 70f, Skills.SkillType.Knives),
            (new[] { "AtgeirGold", "AtgeirHimminAfl", "AtgeirBlackmetal", "AtgeirIron" }, II, ItemDrop.ItemData.AnimationState.Atgeir, 95f, Skills.SkillType.Polearms),
            (new[] { "THSwordGold", "THSwordKrom", "THSwordSlayer", "THSwordSlayerBlood" }, II, ItemDrop.ItemData.AnimationState.Greatsword, 120f, Skills.SkillType.Swords),
            (new[] { "SledgeGold", "SledgeDemolisher", "SledgeIron", "SledgeStagbreaker" }, II, ItemDrop.ItemData.AnimationState.TwoHandedClub, 110f, Skills.SkillType.Clubs),
            (new[] { "BowGold", "BowSpineSnap", "BowAshlands", "BowAshlandsBlood" }, ItemDrop.ItemData.ItemType.Bow, ItemDrop.ItemData.AnimationState.Bow, 80f, Skills.SkillType.Bows),
            (new[] { "CrossbowGold", "CrossbowArbalest", "CrossbowRipper", "CrossbowRipperBlood" }, ItemDrop.ItemData.ItemType.Bow, ItemDrop.ItemData.AnimationState.Crossbow, 120f, Skills.SkillType.Crossbows),
            (new[] { "StaffFireball", "StaffGreenRoots", "StaffClusterbomb", "StaffThunderBlood" }, II, ItemDrop.ItemData.AnimationState.Staves, 100f, Skills.SkillType.ElementalMagic),
            (new[] { "ShieldGold", "ShieldCarapace", "ShieldFlametal", "ShieldBoneTower" }, ItemDrop.ItemData.ItemType.Shield, ItemDrop.ItemData.AnimationState.Shield, 40f, Skills.SkillType.Blocking),
            (new[] { "HelmetDNHeavy", "HelmetCarapace", "HelmetFlametal", "HelmetPadded", "HelmetDNMediumHood", "HelmetRoot", "HelmetAshlandsMediumHood", "HelmetBerserkerUndead", "HelmetDNMage", "HelmetMage", "HelmetMage_Ashlands", "HelmetOdin", "HelmetCrownofValheim" }, ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.AnimationState.Unarmed, 30f, Skills.SkillType.None),
            (new[] { "ArmorDeepNorthHeavyChest", "ArmorCarapaceChest", "ArmorFlametalChest", "ArmorPaddedCuirass", "ArmorDeepNorthMediumChest", "ArmorRootChest", "ArmorAshlandsMediumChest", "ArmorBerserkerUndeadChest", "ArmorDeepNorthMageChest", "ArmorMageChest", "ArmorMageChest_Ashlands" }, ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.AnimationState.Unarmed, 30f, Skills.SkillType.None),
            (new[] { "ArmorDeepNorthHeavylegs", "ArmorCarapaceLegs", "ArmorFlametalLegs", "ArmorPaddedGreaves", "ArmorDeepNorthMediumlegs", "ArmorRootLegs", "ArmorAshlandsMediumlegs", "ArmorBerserkerUndeadLegs", "ArmorDeepNorthMagelegs", "ArmorMageLegs", "ArmorMageLegs_Ashlands" }, ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.AnimationState.Unarmed, 30f, Skills.SkillType.None),
            (new[] { "CapeDeepNorth", "CapeLox", "CapeAsh", "CapeWolf", "CapeFeather", "CapeDeepNorthMage", "CapeLinen", "CapeAsksvin", "CapeOdin" }, ItemDrop.ItemData.ItemType.Shoulder, ItemDrop.ItemData.AnimationState.Unarmed, 5f, Skills.SkillType.None),
        };
        var tier9 = new HashSet<string> { "SwordGold", "AxeGold", "MaceGold", "SpearGold", "KnifeGold", "AtgeirGold", "THSwordGold", "SledgeGold", "BowGold", "CrossbowGold", "StaffFireball", "ShieldGold",
            "HelmetDNHeavy", "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs", "CapeDeepNorth", "HelmetDNMediumHood", "ArmorDeepNorthMediumChest", "ArmorDeepNorthMediumlegs", "CapeFeather",
            "HelmetDNMage", "ArmorDeepNorthMageChest", "ArmorDeepNorthMagelegs", "CapeDeepNorthMage" };
        foreach (var k in kinds)
            foreach (var n in k.names)
            {
                var g = Gear(n, k.type, k.anim, k.value, k.skill);
                if (tier9.Contains(n)) FrostFire(g);
            }
        Item("PickaxeIron", "$item_pickaxe_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon);
        Child(Items.Last(), "attach");
        Model(Items.Last().transform.Find("attach").gameObject, "default", Color.gray);
        Gear("Lantern", ItemDrop.ItemData.ItemType.Torch, ItemDrop.ItemData.AnimationState.LeftTorch, 0f, Skills.SkillType.None);
        var mead = Item("MeadFrostResist", "$item_mead_frostres", ItemDrop.ItemData.ItemType.Consumable, 10, 1f);
        mead.GetComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect = Effect<SE_Stats>("Potion_frostresist", 600f);
        var hammer = Item("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool);
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = Child(hammer, "_HammerPieceTable", typeof(PieceTable)).GetComponent<PieceTable>();
        foreach (var saddle in new[] { "SaddleLox", "SaddleAsksvin", "BeltStrength" })
            Item(saddle, "$item_" + saddle.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Utility, 1, 10f);
        var poison = Effect<SE_Stats>("Poison", 10f);
        poison.m_startEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefab("vfx_poison", false) } };

        // Creatures.
        Gear("Draugr_claws", I, A, 60f);
        PlayerPrefab = Prefab("Player", true, typeof(Rigidbody), typeof(CapsuleCollider), typeof(Skills), typeof(Player), typeof(VisEquipment));
        PlayerPrefab.GetComponent<Player>().m_health = 25f;
        var pvis = PlayerPrefab.GetComponent<VisEquipment>();
        var pb = Child(PlayerPrefab, "Visual");
        var ph = Child(pb, "Hips"); var sp = Child(ph, "Spine"); var sp1 = Child(sp, "Spine1"); var sp2 = Child(sp1, "Spine2");
        pvis.m_helmet = Child(sp2, "Head").transform; pvis.m_leftHand = Child(sp2, "LeftHand").transform; pvis.m_rightHand = Child(sp2, "RightHand").transform;
        var lu = Child(ph, "LeftUpLeg"); Child(lu, "LeftLeg"); var ru = Child(ph, "RightUpLeg"); Child(ru, "RightLeg");
        PlayerPrefab.GetComponent<Player>().m_visual = pb;
        Prefab("Player_tombstone", true, typeof(TombStone));
        foreach (var (n, hp, w, boss, scale) in new (string, float, string, bool, float)[]
        {
            ("Draugr", 100f, "Draugr_claws", false, 1f), ("Draugr_Ranged", 100f, "Draugr_claws", false, 1f), ("Draugr_Elite", 200f, "Draugr_claws", false, 1.1f),
            ("Wraith", 800f, "Draugr_claws", false, 1f), ("Ghost", 60f, "Draugr_claws", false, 1f), ("Troll", 600f, "Draugr_claws", false, 1.5f),
            ("Wolf", 80f, "Draugr_claws", false, 1f), ("Volture", 40f, "Draugr_claws", false, 1f), ("Hare", 20f, null, false, 1f),
            ("Seeker", 400f, "Draugr_claws", false, 1f), ("Tick", 60f, "Draugr_claws", false, 0.5f), ("SeekerBrute", 1200f, "Draugr_claws", false, 1.4f),
            ("Gjall", 3000f, "Draugr_claws", false, 2f), ("Charred_Melee", 600f, "Draugr_claws", false, 1f), ("Charred_Archer", 500f, "Draugr_claws", false, 1f),
            ("Charred_Mage", 500f, "Draugr_claws", false, 1f), ("Morgen", 5000f, "Draugr_claws", false, 1.6f), ("Asksvin", 400f, "Draugr_claws", false, 1f),
            ("Charred_Twitcher", 300f, "Draugr_claws", false, 1f), ("BlobElite", 400f, "Draugr_claws", false, 1f), ("FallenValkyrie", 4000f, "Draugr_claws", false, 1.2f),
            ("SeekerQueen", 12500f, "Draugr_claws", true, 1f), ("Charred_Melee_Dyrnwyn", 5000f, "Draugr_claws", true, 1f), ("FrozenKing_p3", 15000f, "Draugr_claws", true, 1f),
            ("Fader", 20000f, "Draugr_claws", true, 1f), ("Crow", 1f, null, false, 0.5f), ("Lox", 1000f, null, false, 1.5f), ("Greyling", 20f, "Draugr_claws", false, 1f),
        })
            Creature(n, "$enemy_" + n.ToLowerInvariant(), hp, w, boss, n == "Lox" || n == "Hare" || n == "Crow" ? Character.Faction.AnimalsVeg : Character.Faction.Undead, scale);
        foreach (var mount in new[] { ("Lox", "SaddleLox"), ("Asksvin", "SaddleAsksvin") })
        {
            var go = NetPrefabs.First(p => p.name == mount.Item1);
            var t = go.AddComponent<Tameable>();
            t.m_saddleItem = Items.First(i => i.name == mount.Item2).GetComponent<ItemDrop>();
            var saddle = Child(go, "Saddle", typeof(Sadle));
            t.m_saddle = saddle.GetComponent<Sadle>();
            saddle.GetComponent<Sadle>().m_attachPoint = Child(saddle, "attachpoint").transform;
            go.AddComponent<Procreation>(); go.AddComponent<Growup>();
        }
        var zoneCtrl = Prefab("_ZoneCtrl", true, typeof(SpawnSystem));
        var vanilla = Child(zoneCtrl, "vanilla", typeof(SpawnSystemList)).GetComponent<SpawnSystemList>();
        vanilla.m_spawners.Add(new SpawnSystem.SpawnData { m_name = "Greylings", m_prefab = NetPrefabs.First(p => p.name == "Greyling"), m_biome = Heightmap.Biome.All, m_maxSpawned = 3, m_spawnInterval = 1f, m_spawnChance = 100f, m_spawnRadiusMin = 20f, m_spawnRadiusMax = 40f });
        zoneCtrl.GetComponent<SpawnSystem>().m_spawnLists.Add(vanilla);

        // Stations, fires, camp pieces and boss furniture.
        var forge = Piece("blackforge", "$piece_blackforge", typeof(CraftingStation));
        forge.GetComponent<CraftingStation>().m_name = "$piece_blackforge";
        Piece("forge", "$piece_forge", typeof(CraftingStation)).GetComponent<CraftingStation>().m_name = "$piece_forge";
        var smelter = Piece("blastfurnace", "$piece_blastfurnace", typeof(Smelter)).GetComponent<Smelter>();
        smelter.m_name = "$piece_blastfurnace";
        smelter.m_fuelItem = Items.First(i => i.name == "Wood").GetComponent<ItemDrop>();
        var rock = Prefab("rock4_copper", true, typeof(MineRock5));
        rock.GetComponent<MineRock5>().m_name = "$piece_deposit_copper";
        Model(rock, "model", Color.gray, 4f);
        Fire("piece_brazierfloor01", "$piece_brazierfloor01", 5f);
        Fire("piece_brazierfloor02", "$piece_brazierfloor02", 5f);
        Fire("fire_pit_iron", "$piece_fire_pit_iron", 10f);
        Piece("piece_chest_blackmetal", "$piece_chestblackmetal");
        var portal = Piece("portal_stone", "$piece_portal_stone", typeof(TeleportWorld));
        var portalArea = Child(portal, "effect_area", typeof(SphereCollider), typeof(EffectArea));
        portalArea.GetComponent<SphereCollider>().radius = 8f;
        portalArea.GetComponent<EffectArea>().m_type = EffectArea.Type.Heat;
        Piece("portal_wood", "$piece_portal", typeof(TeleportWorld));
        foreach (var (n, token) in new[] { ("Haldor", "$npc_haldor"), ("Hildir", "$npc_hildir") })
        {
            var npc = Prefab(n, true, typeof(Trader));
            npc.GetComponent<Trader>().m_name = token;
            npc.GetComponent<Trader>().m_items.Add(new Trader.TradeItem { m_prefab = Items.First(i => i.name == "Resin").GetComponent<ItemDrop>(), m_stack = 50, m_price = 100 });
            Model(npc, "body", Color.white, 2f);
        }
        Prefab("CreepProp_egg_hanging02", true);
        Piece("guard_stone", "$piece_guardstone");
        Piece("sign", "$piece_sign");
        var throne = Piece("piece_bone_throne", "$piece_bone_throne");
        Child(throne, "chair", typeof(Chair));
        Prefab("Ashlands_Altar", true); Prefab("Ashlands_Boss_Pillar", true); Prefab("offeraltar_FrozenKing_bossroom", true); Prefab("giant_skull", true);
        Model(Prefab("giant_ribs", true), "model", Color.white, 3f);
        foreach (var pot in new[] { "ashland_pot2_red", "ashland_pot1_red", "ashland_pot3_red" })
        {
            var go = Prefab(pot, true, typeof(Destructible));
            go.GetComponent<Destructible>().m_health = 50f;
            Model(go, "model", new Color(0.6f, 0.2f, 0.1f), 0.8f);
        }
        var egg = Prefab("SeekerEgg", true, typeof(Destructible), typeof(DropOnDestroyed));
        Model(egg, "egg", new Color(0.5f, 0.4f, 0.6f), 0.6f);
        Child(egg, "light", typeof(Light));
        var blob = Prefab("BlobLava", true, typeof(Character));
        Particles(Child(blob, "fx"), "HeatDistort", "Custom/Distortion");
        foreach (var fx in new[] { "fx_fireball_staff_explosion", "fx_DvergerMage_Fire_hit", "fx_eikthyr_stomp", "fx_seeker_spawn", "fx_QueenPierceGround", "fx_Queen_Death" })
            Particles(Prefab(fx, false), "particles", "Custom/Particle");

        // The temple's stones: a boss stone with its item stand, sharing the stone's network view.
        foreach (var stone in new[] { "BossStone_Eikthyr", "BossStone_TheElder", "BossStone_Bonemass", "BossStone_DragonQueen", "BossStone_Yagluth", "BossStone_TheQueen", "BossStone_Fader", "StartPlatform" })
        {
            var s = Prefab(stone, true, typeof(BossStone));
            Model(s, "model", Color.gray, 2f);
            var stand = Child(s, "itemstand", typeof(ItemStand));
            stand.GetComponent<ItemStand>().m_name = "$piece_" + stone.ToLowerInvariant();
            s.GetComponent<BossStone>().m_itemStand = stand.GetComponent<ItemStand>();
            s.GetComponent<BossStone>().m_activeEffect = Child(s, "active");
        }

        // Vegetation of the world (the game's list) and of the Ashlands and Mistlands.
        foreach (var v in new[] { "AshlandsTree1", "AshlandsTree3", "AshlandsTree6", "AshlandsBranch1", "AshlandsBranch2", "LargeBone", "LargeBone_half01", "LargeBone_half02",
            "giant_helmet1", "giant_helmet2", "giant_sword1", "giant_sword2", "Skull1", "Skull2", "Charredskull", "Ashlands_rock1", "Ashlands_Pillar4", "Ashlands_ArchRoofDamaged",
            "Ashlands_Ruins_Wall_Windows_Broken_4x6", "rock1_mountain", "rock4_coast", "Beech1", "MineRock_Tin", "Pickable_Flint", "YggaShoot1", "rock1_mistlands", "AshlandsBush1" })
            if (!NetPrefabs.Any(p => p.name == v)) Model(Prefab(v, true), "model", Color.gray, 2f);
        Child(NetPrefabs.First(p => p.name == "Pickable_Flint"), "pick", typeof(Pickable));
        foreach (var (v, biome) in new[] { ("rock1_mountain", Heightmap.Biome.Mountain), ("rock4_coast", Heightmap.Biome.Meadows), ("Beech1", Heightmap.Biome.Meadows),
            ("MineRock_Tin", Heightmap.Biome.BlackForest), ("Pickable_Flint", Heightmap.Biome.Meadows), ("YggaShoot1", Heightmap.Biome.Mistlands), ("rock1_mistlands", Heightmap.Biome.Mistlands),
            ("AshlandsTree1", Heightmap.Biome.AshLands), ("AshlandsBush1", Heightmap.Biome.AshLands), ("Ashlands_rock1", Heightmap.Biome.AshLands), ("LargeBone", Heightmap.Biome.AshLands),
            ("Skull1", Heightmap.Biome.AshLands), ("Charredskull", Heightmap.Biome.AshLands), ("giant_skull", Heightmap.Biome.AshLands), ("giant_ribs", Heightmap.Biome.AshLands) })
            Vegetation.Add(new ZoneSystem.ZoneVegetation { m_name = v, m_prefab = NetPrefabs.First(p => p.name == v), m_biome = biome, m_min = 1f, m_max = 3f });

        Locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = "StartTemple", m_biome = Heightmap.Biome.Meadows, m_quantity = 1, m_iconAlways = true });
        foreach (var l in new[] { "Eikthyrnir", "Crypt2", "GoblinCamp2" }) Locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = l, m_quantity = 10 });
        foreach (var env in new[] { "Clear", "Twilight_Clear", "Darklands_dark", "Ashlands_ashrain", "Ashlands_misty" })
            Environments.Add(new EnvSetup { m_name = env, m_default = env == "Clear", m_windMin = 0.1f, m_windMax = 0.6f });
        Events.Add(new RandomEvent { m_name = "army_eikthyr", m_duration = 90f, m_startMessage = "$event_eikthyr_start", m_endMessage = "$event_eikthyr_end",
            m_spawn = new List<SpawnSystem.SpawnData> { new SpawnSystem.SpawnData { m_name = "boars", m_prefab = NetPrefabs.First(p => p.name == "Greyling"), m_maxSpawned = 5 } } });
        Item("BoneFragments", "$item_bonefragments", ItemDrop.ItemData.ItemType.Material, 50, 0.5f);
        Item("Coins", "$item_coins", ItemDrop.ItemData.ItemType.Material, 999, 0.01f);
    }

    private static T Effect<T>(string name, float ttl) where T : StatusEffect
    {
        var se = ScriptableObject.CreateInstance<T>();
        se.name = name; se.m_name = "$se_" + name.ToLowerInvariant(); se.m_ttl = ttl;
        StatusEffects.Add(se);
        return se;
    }

    /// <summary>The game places the start temple once, with seven boss stones around it and the start platform at its centre.</summary>
    public static void PlaceStartTemple(ZoneSystem zs)
    {
        var pos = TemplePosition;
        pos.y = zs.GetGroundHeight(pos);
        zs.RegisterLocation(zs.m_locations.First(l => l.m_prefabName == "StartTemple"), pos, true);
        string[] stones = { "BossStone_Eikthyr", "BossStone_TheElder", "BossStone_Bonemass", "BossStone_DragonQueen", "BossStone_Yagluth", "BossStone_TheQueen", "BossStone_Fader" };
        for (int i = 0; i < stones.Length; i++)
        {
            var p = pos + Quaternion.Euler(0f, i * 360f / stones.Length, 0f) * Vector3.forward * 12f;
            p.y = zs.GetGroundHeight(p);
            var z = ZDOMan.instance.CreateNewZDO(p, stones[i].GetStableHashCode());
            z.Persistent = true;
            z.SetRotation(Quaternion.LookRotation(pos - p));
        }
        var plat = ZDOMan.instance.CreateNewZDO(pos, "StartPlatform".GetStableHashCode());
        plat.Persistent = true;
    }
}
