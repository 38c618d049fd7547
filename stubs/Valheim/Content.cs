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

    public static void Build()
    {
        if (PlayerPrefab != null) return;
        PlayerPrefab = Prefab("Player", true, typeof(Rigidbody), typeof(Skills), typeof(Player), typeof(VisEquipment));
        PlayerPrefab.GetComponent<Player>().m_health = 25f;
        foreach (var stone in new[] { "BossStone_Eikthyr", "BossStone_TheElder", "BossStone_Bonemass", "BossStone_DragonQueen", "BossStone_Yagluth", "BossStone_TheQueen", "BossStone_Fader", "StartPlatform" })
        {
            var s = Prefab(stone, true, typeof(BossStone));
            var standGo = new GameObject("itemstand");
            standGo.transform.SetParent(s.transform, false);
            standGo.AddComponent<ItemStand>().m_name = stone;
        }
        Locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = "StartTemple", m_biome = Heightmap.Biome.Meadows, m_quantity = 1, m_iconAlways = true });
        foreach (var env in new[] { "Clear", "Twilight_Clear", "Darklands_dark", "Ashlands_ashrain", "Ashlands_misty" })
            Environments.Add(new EnvSetup { m_name = env, m_default = env == "Clear", m_windMin = 0.1f, m_windMax = 0.6f });
        Item("BoneFragments", "$item_bonefragments", ItemDrop.ItemData.ItemType.Material, 50, 0.5f);
        Item("Coins", "$item_coins", ItemDrop.ItemData.ItemType.Material, 999, 0.01f);
    }

    /// <summary>The game places the start temple once, with its eight stones around it.</summary>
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
