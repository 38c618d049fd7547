// Stand-in for the game's session (Game) and its boot: GameHost.Boot starts a local world in which this process is the
// server, in the game's order; GameHost.Frame runs one frame. The example program and the tests both use these two calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public string m_StartLocation = "StartTemple";
    public GameObject m_playerPrefab;
    public bool m_respawnAfterDeath;
    public float m_respawnWait;
    public float m_respawnLoadDuration = 8f;
    public bool m_firstSpawn = true;
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();
    private void Awake() { instance = this; }

    /// <summary>The game's start of a session: the routed RPCs exist from here on, and the first spawn is asked for.</summary>
    public void Start()
    {
        m_respawnAfterDeath = false;
        RequestRespawn(0f);
    }
    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f) => m_playerStats[stat] = (m_playerStats.TryGetValue(stat, out var v) ? v : 0f) + amount;
    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        CancelInvoke(nameof(_RequestRespawn));
        if (afterDeath || Player.m_localPlayer != null) m_respawnAfterDeath = true;
        if (delay <= 0f) _RequestRespawn(); else Invoke(nameof(_RequestRespawn), delay);
    }
    /// <summary>The player's profile: what the local player saved, loaded into the next one that spawns.</summary>
    public byte[] m_playerProfile;
    public void _RequestRespawn()
    {
        m_respawnWait = 0f;
        var p = Player.m_localPlayer;
        if (p != null && p.IsDead())
        {
            var pkg = new ZPackage();
            p.Save(pkg);
            m_playerProfile = pkg.GetArray();
            ZNetScene.instance.Destroy(p.gameObject);
            Player.m_localPlayer = null;
        }
        m_requestRespawn = true;
    }
    private bool m_requestRespawn;
    /// <summary>The game's spawn point: the start temple (the stand-in has no beds).</summary>
    public bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        usedLogoutPoint = false;
        m_respawnWait += dt;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetLocationIcon(m_StartLocation, out var temple))
        {
            point = temple + Vector3.up * 2f;
            point.y = Mathf.Max(point.y, ZoneSystem.instance.GetGroundHeight(point));
            return true;
        }
        point = Vector3.zero;
        return false;
    }
    private void Update()
    {
        if (!m_requestRespawn) return;
        if (!FindSpawnPoint(out var point, out _, Time.deltaTime)) return;
        m_requestRespawn = false;
        SpawnPlayer(point);
    }
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        var go = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        var p = go.GetComponent<Player>();
        p.SetLocalPlayer();
        if (m_playerProfile != null) p.Load(new ZPackage(m_playerProfile));
        m_firstSpawn = false;
        return p;
    }
}

public static class GameHost
{
    public static GameObject Root { get; private set; }
    /// <summary>Starts a local world with this process as the server, in the game's order, with the player at the temple.</summary>
    public static void Boot()
    {
        var world = new World();
        WorldGenerator.Initialize(world);
        Content.Build();

        // The main menu comes first, with its own database of the game's items.
        var menu = new GameObject("_Menu");
        menu.SetActive(false);
        var menuDb = Database(menu);
        menu.SetActive(true);

        Root = new GameObject("_GameMain");
        Root.SetActive(false);
        Root.AddComponent<ZNet>();
        var scene = Root.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(Content.NetPrefabs);
        scene.m_nonNetViewPrefabs.AddRange(Content.OtherPrefabs);
        var db = Database(Root);
        var zs = Root.AddComponent<ZoneSystem>();
        zs.m_vegetation.AddRange(Content.Vegetation);
        zs.m_locations.AddRange(Content.Locations);
        var env = Root.AddComponent<EnvMan>();
        env.m_environments.AddRange(Content.Environments);
        env.m_biomes.AddRange(Content.BiomeEnvironments);
        var events = Root.AddComponent<RandEventSystem>();
        events.m_events.AddRange(Content.Events);
        var game = Root.AddComponent<Game>();
        game.m_playerPrefab = Content.PlayerPrefab;
        Root.AddComponent<Minimap>();
        Root.AddComponent<MessageHud>();
        Root.AddComponent<Hud>();
        Root.AddComponent<EnemyHud>();
        Root.AddComponent<InventoryGui>();
        Root.AddComponent<StoreGui>();
        Root.AddComponent<ClutterSystem>();
        Root.AddComponent<Pathfinding>();
        Root.AddComponent<GameCamera>();
        Root.AddComponent<Console>();

        new ZDOMan(1000001L);
        new ZRoutedRpc(true);
        // The world's scene: its components wake in the order added (ZNet, ZNetScene, ObjectDB, ZoneSystem, EnvMan,
        // RandEventSystem, Game...), and its database takes the menu's.
        Root.SetActive(true);
        db.CopyOtherDB(menuDb);
        UnityEngine.Object.DestroyImmediate(menu);
        zs.SetupLocations();
        Content.PlaceStartTemple(zs);
        events.Start();
        game.Start();
        Terminal.InitTerminal();
        Frame(0.02f);
    }

    /// <summary>A database of the game's items, status effects and recipes, on an object not yet awake.</summary>
    private static ObjectDB Database(GameObject go)
    {
        var db = go.AddComponent<ObjectDB>();
        db.m_items.AddRange(Content.Items);
        db.m_StatusEffects.AddRange(Content.StatusEffects);
        db.m_recipes.AddRange(Content.Recipes);
        return db;
    }

    /// <summary>Runs one frame of the game.</summary>
    public static void Frame(float dt) => Engine.RunFrame(dt);

    /// <summary>Runs frames for the given time.</summary>
    public static void Run(float seconds, float dt = 0.1f)
    {
        for (float t = 0f; t < seconds; t += dt) Frame(dt);
    }
}
