// Stand-in for the game's world (World, WorldGenerator, Heightmap, AltBiome, BiomeSector, ZoneSystem, EnvMan, Minimap,
// ClutterSystem, SpawnSystem, RandEventSystem): plain. The base terrain is a simple noise field with the game's water
// level and world edge; ground height always comes from WorldGenerator, so what the mod's patches answer is the ground.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class World
{
    public string m_name = "Midgard";
    public int m_seed = 1234567;
    public string m_seedName = "HelheimTest";
    public bool m_menu;
    public long m_uid = 42;
    /// <summary>
    /// Worlds live under the working directory's BepInEx folder in this stub, while the game keeps
    /// them under its own save-data folder.
    /// </summary>
    public string GetRootPath() => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "worlds_local", m_name);
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }
    [Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }
    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public BiomeSector[] m_cornerBiomes = new BiomeSector[4];
    public Mesh m_renderMesh;
    public int m_width = 64;
    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.FirstOrDefault(h => h != null && Mathf.Abs(h.transform.position.x - point.x) <= 32f && Mathf.Abs(h.transform.position.z - point.z) <= 32f);
    private void Awake() => s_heightmaps.Add(this);
    private void OnDestroy() => s_heightmaps.Remove(this);
}

public class AltBiome
{
    public string m_name = "";
    public Heightmap.Biome m_biome;
    public string m_nameOverride = "";
    public string m_forceEnvironment = "";
    public Heightmap.Biome m_terrainTextureOverride;
    public float m_levelUpChanceMultiplier = 1f;
    public List<string> m_blockLocationNames = new List<string>();
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    public string GetName(bool localize) => string.IsNullOrEmpty(m_nameOverride) ? m_biome.ToString() : m_nameOverride;
}

public class BiomeSector
{
    public BiomeSector Parent;
    public Heightmap.Biome Biome;
    public float DistanceFromCenter;
    public readonly List<AltBiome> Modifiers = new List<AltBiome>();
    public BiomeSector(BiomeSector parent, Heightmap.Biome biome) { Parent = parent; Biome = biome; }
    public void AddModifier(AltBiome alt) => Modifiers.Add(alt);
    public AltBiome GetAltBiome() => Modifiers.FirstOrDefault();
    public string GetName(bool localize) => GetAltBiome()?.GetName(localize) ?? Biome.ToString();
}

public static class AltBiomeWorldData
{
    /// <summary>The biome sector grid: 512 x 512 cells of 64 m centred on the world's origin.</summary>
    public const float CellSize = 64f;
    public const int GridSize = 512;
    public static float MapSpaceToWorldSpace(int grid) => (grid - GridSize / 2 + 0.5f) * CellSize;
    public static int WorldSpaceToMapSpace(float world) => Mathf.FloorToInt(world / CellSize) + GridSize / 2;
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    public World m_world;
    public const float worldSize = 10000f;
    public const float waterEdge = 10500f;
    public static void Initialize(World world) { instance = new WorldGenerator(world); }
    public WorldGenerator(World world) { m_world = world; }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z, 0.02f, false);
    /// <summary>The base game's biome: rings out from the centre, ocean past the world's edge.</summary>
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        // In this stub, biomes are fixed rings split by one Perlin value. The game lays its biomes
        // out from its own seeded noise, so a position here does not match the real world of the
        // same seed.
        float r = Mathf.Sqrt(wx * wx + wy * wy);
        if (r > waterEdge) return Heightmap.Biome.Ocean;
        if (wy < -4000f && r > 6000f) return Heightmap.Biome.AshLands;
        if (wy > 4000f && r > 6000f) return Heightmap.Biome.DeepNorth;
        float n = Mathf.PerlinNoise((wx + m_world.m_seed % 1000) * 0.001f, wy * 0.001f);
        if (r < 1000f) return Heightmap.Biome.Meadows;
        if (r < 3000f) return n > 0.6f ? Heightmap.Biome.Swamp : Heightmap.Biome.BlackForest;
        if (r < 5000f) return n > 0.55f ? Heightmap.Biome.Mountain : Heightmap.Biome.Plains;
        return Heightmap.Biome.Mistlands;
    }
    /// <summary>The base game's ground height in metres (water at 30 m); past the edge the world falls away.</summary>
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false)
    {
        mask = Color.black;
        float r = Mathf.Sqrt(wx * wx + wy * wy);
        if (r > waterEdge) return -400f;
        float n = Mathf.PerlinNoise(wx * 0.004f + 17.3f, wy * 0.004f + 5.1f);
        float edge = Mathf.Clamp01((waterEdge - r) / 300f);
        float land = biome switch
        {
            Heightmap.Biome.Mountain => 80f + n * 60f,
            Heightmap.Biome.Swamp => 29f + n * 3f,
            Heightmap.Biome.Ocean => 10f,
            _ => 32f + n * 12f
        };
        return Mathf.Lerp(10f, land, edge);
    }
    public float GetHeight(float wx, float wy) => GetBiomeHeight(GetBiome(wx, wy, 0.02f, false), wx, wy, out _, false);
    public float GetHeight(float wx, float wy, out Color mask) => GetBiomeHeight(GetBiome(wx, wy, 0.02f, false), wx, wy, out mask, false);
    /// <summary>The game's sector of the biome grid: the base biome there, with no modifier.</summary>
    public BiomeSector GetBiomeSector(Vector3 point, bool preGeneration = false)
        => GetBiomeSector(AltBiomeWorldData.WorldSpaceToMapSpace(point.x), AltBiomeWorldData.WorldSpaceToMapSpace(point.z), preGeneration);
    public BiomeSector GetBiomeSector(int gridx, int gridy, bool preGeneration = false)
    {
        float x = AltBiomeWorldData.MapSpaceToWorldSpace(gridx), y = AltBiomeWorldData.MapSpaceToWorldSpace(gridy);
        return new BiomeSector(null, GetBiome(x, y, 0.02f, false)) { DistanceFromCenter = Mathf.Sqrt(x * x + y * y) };
    }
    public AltBiome GetBiomeData(float wx, float wy)
        => GetBiomeSector(AltBiomeWorldData.WorldSpaceToMapSpace(wx), AltBiomeWorldData.WorldSpaceToMapSpace(wy), false)?.GetAltBiome();
    /// <summary>The Ashlands lie in the far south of the world, beyond its edge too.</summary>
    public static bool IsAshlands(float x, float y) => y < -4000f && Mathf.Sqrt(x * x + y * y) > 6000f;
    public static bool IsDeepnorth(float x, float y) => instance != null && instance.GetBiome(x, y, 0.02f, false) == Heightmap.Biome.DeepNorth;
}

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client, Ghost }
    [Serializable]
    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public float m_min, m_max = 10f;
        public bool m_forcePlacement;
        public float m_scaleMin = 1f, m_scaleMax = 1f, m_randTilt;
        public float m_chanceToUseGroundTilt;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public bool m_blockCheck = true, m_snapToStaticSolid;
        public float m_minAltitude = -1000f, m_maxAltitude = 1000f, m_minVegetation, m_maxVegetation;
        public bool m_surroundCheckVegetation;
        public float m_minOceanDepth, m_maxOceanDepth, m_minTilt, m_maxTilt = 90f, m_terrainDeltaRadius, m_maxTerrainDelta = 2f, m_minTerrainDelta;
        public bool m_inForest;
        public float m_forestTresholdMin, m_forestTresholdMax = 1f;
        public float m_minDistanceFromCenter, m_maxDistanceFromCenter;
        public int m_groupSizeMin = 1, m_groupSizeMax = 1;
        public float m_groupRadius;
        public string AltBiomeParent;
        public ZoneVegetation Clone() => (ZoneVegetation)MemberwiseClone();
    }
    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public string m_name => m_prefabName;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public int m_quantity;
        public bool m_iconAlways, m_iconPlaced;
        public string AltBiomeParent;
        public ZoneLocation Clone() => (ZoneLocation)MemberwiseClone();
    }
    public class LocationInstance { public ZoneLocation m_location; public Vector3 m_position; public bool m_placed; }
    public class ClearArea { public Vector3 m_center; public float m_radius; public ClearArea(Vector3 p, float r) { m_center = p; m_radius = r; } }

    public static ZoneSystem instance;
    public const float m_zoneSize = 64f;
    public float m_waterLevel = 30f;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public readonly Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    /// <summary>The world's keys by name (the part before a space), each with its value ("" for a plain key).</summary>
    public readonly Dictionary<string, string> m_globalKeys = new Dictionary<string, string>();
    public readonly HashSet<Vector2i> m_generatedZones = new HashSet<Vector2i>();
    public Action<string> m_onGlobalKeyChanged;

    private void Awake() { instance = this; }
    public static Vector2i GetZone(Vector3 point) => new Vector2i(Mathf.FloorToInt((point.x + m_zoneSize / 2f) / m_zoneSize), Mathf.FloorToInt((point.z + m_zoneSize / 2f) / m_zoneSize));
    public static Vector3 GetZonePos(Vector2i id) => new Vector3(id.x * m_zoneSize, 0f, id.y * m_zoneSize);

    private static string KeyName(string key, out string value)
    {
        var parts = key.ToLowerInvariant().Split(' ', 2);
        value = parts.Length > 1 ? parts[1] : "";
        return parts[0];
    }
    public bool GetGlobalKey(string name) => m_globalKeys.ContainsKey(KeyName(name, out _));
    /// <summary>A key "name value": true with its value when set.</summary>
    public bool GetGlobalKey(string name, out string value)
    {
        if (m_globalKeys.TryGetValue(KeyName(name, out _), out value)) return true;
        value = "";
        return false;
    }
    /// <summary>Setting "name value" replaces that name's value.</summary>
    public void SetGlobalKey(string name)
    {
        var key = KeyName(name, out var value);
        if (m_globalKeys.TryGetValue(key, out var had) && had == value) return;
        m_globalKeys[key] = value;
        m_onGlobalKeyChanged?.Invoke(name);
    }
    public void RemoveGlobalKey(string name) { if (m_globalKeys.Remove(KeyName(name, out _))) m_onGlobalKeyChanged?.Invoke(name); }
    public List<string> GetGlobalKeys() => m_globalKeys.Select(k => k.Value == "" ? k.Key : k.Key + " " + k.Value).ToList();
    public void ResetGlobalKeys() => m_globalKeys.Clear();

    /// <summary>The game's location setup: each location's name and prefab known, ready for placement.</summary>
    public void SetupLocations()
    {
        foreach (var l in m_locations) if (l.m_prefab == null && ZNetScene.instance != null) l.m_prefab = ZNetScene.instance.GetPrefab(l.m_prefabName);
    }
    public void RegisterLocation(ZoneLocation location, Vector3 pos, bool generated)
    {
        m_locationInstances[GetZone(pos)] = new LocationInstance { m_location = location, m_position = pos, m_placed = generated };
    }
    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        foreach (var li in m_locationInstances.Values)
            if (li.m_location.m_prefabName == name) { pos = li.m_position; return true; }
        pos = Vector3.zero;
        return false;
    }
    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = m_locationInstances.Values.Where(l => l.m_location.m_prefabName == name).OrderBy(l => Vector3.Distance(l.m_position, point)).FirstOrDefault();
        return closest != null;
    }

    /// <summary>The ground height: the world generator's terrain.</summary>
    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
    public bool GetGroundHeight(Vector3 p, out float height) { height = GetGroundHeight(p); return WorldGenerator.instance != null; }
    /// <summary>
    /// In this stub, heightMargin is ignored and no raycast against solid objects is made, unlike
    /// the game, so this gives the same terrain height as GetGroundHeight.
    /// </summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000) { height = GetGroundHeight(p); return WorldGenerator.instance != null; }
    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        p.y = GetGroundHeight(p);
        // In this stub, the normal is always straight up and the area is always Everything,
        // whatever the slope, while the game takes both from the terrain.
        normal = Vector3.up;
        biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(p) : Heightmap.Biome.None;
        biomeArea = Heightmap.BiomeArea.Everything;
        hmap = Heightmap.FindHeightmap(p);
    }
    /// <summary>
    /// In this stub, nothing is ever blocked, unlike the game, which raycasts for blocking objects
    /// at the point.
    /// </summary>
    public bool IsBlocked(Vector3 p) => false;
    /// <summary>Lava: Ashlands ground whose height mask marks it (alpha).</summary>
    public bool IsLava(Vector3 p, bool defaultTrue = false)
    {
        if (WorldGenerator.instance == null || !WorldGenerator.IsAshlands(p.x, p.z)) return false;
        WorldGenerator.instance.GetHeight(p.x, p.z, out Color mask);
        // The height mask is always Color.black here, and its alpha is 1. So every Ashlands point
        // counts as lava in this stub, unlike the game, where only part of the Ashlands ground is
        // lava.
        return mask.a > 0.5f;
    }
    public bool IsLava(ref Vector3 p, bool defaultTrue = false) => IsLava(p, defaultTrue);
    /// <summary>
    /// In this stub, every zone counts as loaded, unlike the game, which answers false for zones
    /// not yet loaded around the players.
    /// </summary>
    public bool IsZoneLoaded(Vector3 point) => true;
    public bool InsideClearArea(List<ClearArea> areas, Vector3 point) => areas != null && areas.Any(a => Vector3.Distance(new Vector3(a.m_center.x, 0, a.m_center.z), new Vector3(point.x, 0, point.z)) < a.m_radius);

    /// <summary>The game's vegetation pass for one zone: each enabled entry of the biome at the zone tries its count.</summary>
    public void PlaceVegetation(Vector2i zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap, List<ClearArea> clearAreas, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        // In this stub, nothing is instantiated: for each spot that passes the biome, clear-area
        // and altitude checks, the prefab itself is added to spawnedObjects. The game spawns
        // instances and also applies group size, scale, tilt, forest, ocean-depth and
        // terrain-delta rules, which are all skipped here.
        var rng = new System.Random(zoneID.GetHashCode() ^ (WorldGenerator.instance?.m_world.m_seed ?? 0));
        foreach (var veg in m_vegetation)
        {
            if (!veg.m_enable || veg.m_prefab == null) continue;
            int count = (int)(veg.m_min + rng.NextDouble() * Math.Max(0f, veg.m_max - veg.m_min));
            for (int i = 0; i < count; i++)
            {
                var p = zoneCenterPos + new Vector3((float)rng.NextDouble() * m_zoneSize - m_zoneSize / 2f, 0f, (float)rng.NextDouble() * m_zoneSize - m_zoneSize / 2f);
                var biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(p) : Heightmap.Biome.None;
                if ((veg.m_biome & biome) == 0) continue;
                if (InsideClearArea(clearAreas, p)) continue;
                p.y = GetGroundHeight(p);
                if (p.y < veg.m_minAltitude + m_waterLevel || p.y > veg.m_maxAltitude + m_waterLevel) continue;
                spawnedObjects?.Add(veg.m_prefab);
            }
        }
    }

    /// <summary>The game's zone generation: a zone near the player gets its heightmap and its vegetation once.</summary>
    private void Update()
    {
        if (Player.m_localPlayer == null) return;
        var zone = GetZone(Player.m_localPlayer.transform.position);
        // In this stub, only the single zone under the local player is generated, once. The game
        // generates every zone in the active area around the player.
        if (!m_generatedZones.Add(zone)) return;
        var root = new GameObject("_Zone" + zone);
        root.transform.position = GetZonePos(zone);
        var hm = root.AddComponent<Heightmap>();
        var ctrl = ZNetScene.instance?.GetPrefab("_ZoneCtrl");
        if (ctrl != null) Instantiate(ctrl, GetZonePos(zone), Quaternion.identity);
        var placed = new List<GameObject>();
        PlaceVegetation(zone, GetZonePos(zone), root.transform, hm, new List<ClearArea>(), SpawnMode.Full, placed);
    }
}

public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_isWet, m_isFreezing, m_isFreezingAtNight, m_isCold, m_isColdAtNight = true, m_alwaysDark;
    public Color m_ambColorNight = Color.gray, m_ambColorDay = Color.white;
    public Color m_fogColorNight = Color.gray, m_fogColorMorning = Color.white, m_fogColorDay = Color.white, m_fogColorEvening = Color.white;
    public Color m_fogColorSunNight = Color.gray, m_fogColorSunMorning = Color.white, m_fogColorSunDay = Color.white, m_fogColorSunEvening = Color.white;
    public float m_fogDensityNight = 0.01f, m_fogDensityMorning = 0.01f, m_fogDensityDay = 0.01f, m_fogDensityEvening = 0.01f;
    public Color m_sunColorNight = Color.gray, m_sunColorMorning = Color.white, m_sunColorDay = Color.white, m_sunColorEvening = Color.white;
    public float m_lightIntensityDay = 1.2f, m_lightIntensityNight;
    public float m_sunAngle = 60f;
    public float m_windMin, m_windMax = 1f;
    public GameObject m_envObject;
    public GameObject[] m_psystems = Array.Empty<GameObject>();
    public bool m_psystemsOutsideOnly;
    public float m_rainCloudAlpha;
    public float m_snowBuildup;
    public string m_ambientLoop = "";
    public string m_musicMorning = "", m_musicEvening = "", m_musicDay = "", m_musicNight = "";
    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

[Serializable]
public class EnvEntry { public string m_environment = ""; public EnvSetup m_env; public float m_weight = 1f; }
[Serializable]
public class BiomeEnvSetup { public string m_name = ""; public Heightmap.Biome m_biome; public List<EnvEntry> m_environments = new List<EnvEntry>(); }

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();
    public float m_dayLengthSec = 1800f;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_forceEnv = "";
    public Vector3 m_windDir = Vector3.forward;
    public float m_windIntensity = 0.5f;
    private EnvSetup _current;
    private void Awake() { instance = this; }
    public EnvSetup GetEnv(string name) => m_environments.FirstOrDefault(e => e.m_name == name);
    public void AppendEnvironment(EnvSetup env) => m_environments.Add(env);
    public EnvSetup GetCurrentEnvironment() => _current ?? m_environments.FirstOrDefault(e => e.m_default) ?? m_environments.FirstOrDefault();
    public void SetForceEnvironment(string env) => m_forceEnv = env;
    /// <summary>The fraction of the day: 0 midnight, 0.5 noon.</summary>
    public float GetDayFraction() => m_debugTimeOfDay ? m_debugTime : (float)((ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time) % m_dayLengthSec / m_dayLengthSec);
    public static bool IsDay() { if (instance == null) return true; float f = instance.GetDayFraction(); return f >= 0.25f && f <= 0.75f; }
    public static bool IsNight() => !IsDay();
    public static bool IsDaylight() => IsDay();
    public Vector3 GetWindDir() => m_windDir;
    public float GetWindIntensity() => m_windIntensity;
    /// <summary>The game's wind: the direction and strength that the wind turns towards.</summary>
    public void SetTargetWind(Vector3 dir, float intensity) { m_windDir = dir; m_windIntensity = intensity; }
    /// <summary>The game's environment choice: a forced one, else the biome's first, else the default.</summary>
    private void Update()
    {
        EnvSetup env = null;
        if (!string.IsNullOrEmpty(m_forceEnv)) env = GetEnv(m_forceEnv);
        var p = Player.m_localPlayer;
        if (env == null && p != null && WorldGenerator.instance != null)
        {
            var alt = WorldGenerator.instance.GetBiomeData(p.transform.position.x, p.transform.position.z);
            if (alt != null && !string.IsNullOrEmpty(alt.m_forceEnvironment)) env = GetEnv(alt.m_forceEnvironment);
            if (env == null)
            {
                var biome = WorldGenerator.instance.GetBiome(p.transform.position);
                var be = m_biomes.FirstOrDefault(b => b.m_biome == biome);
                // In this stub, the biome's first entry is taken on every frame. The game picks
                // among the biome's entries by their weights and keeps the choice for a while.
                if (be != null && be.m_environments.Count > 0) env = GetEnv(be.m_environments[0].m_environment);
            }
        }
        _current = env ?? m_environments.FirstOrDefault(e => e.m_default) ?? m_environments.FirstOrDefault();
        SetTargetWind(m_windDir, m_windIntensity);
    }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public static Minimap instance;
    public int m_textureSize = 2048;
    public float m_pixelSize = 12f;
    public string m_cachedMinimapMetaPath;
    public Texture2D m_mapTexture;
    public BitArray m_explored;
    public BitArray m_exploredOthers;
    public MapMode m_mode = MapMode.Small;
    public bool m_hasGenerated;

    private void Awake() { instance = this; }
    /// <summary>The game's start of the map: the cache is tried, else the map is generated and cached.</summary>
    private void Start()
    {
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
        var world = WorldGenerator.instance?.m_world;
        if (world != null) m_cachedMinimapMetaPath = Path.Combine(world.GetRootPath(), "minimap_meta");
        if (!TryLoadMinimapTextureData()) GenerateWorldMap();
    }
    public bool TryLoadMinimapTextureData()
    {
        if (string.IsNullOrEmpty(m_cachedMinimapMetaPath) || !File.Exists(m_cachedMinimapMetaPath)) return false;
        var parts = File.ReadAllText(m_cachedMinimapMetaPath).Split(';');
        if (parts.Length < 2 || parts[0] != m_textureSize.ToString() || parts[1] != m_pixelSize.ToString(System.Globalization.CultureInfo.InvariantCulture)) return false;
        // A matching meta file gives only a blank texture in this stub, while the game reads its
        // cached map images back.
        m_mapTexture = new Texture2D(m_textureSize, m_textureSize);
        m_hasGenerated = true;
        return true;
    }
    /// <summary>The game's map: each pixel coloured by the biome under it; the cache's meta written after.</summary>
    public void GenerateWorldMap()
    {
        m_mapTexture = new Texture2D(m_textureSize, m_textureSize);
        var wg = WorldGenerator.instance;
        if (wg != null)
        {
            int half = m_textureSize / 2;
            for (int y = 0; y < m_textureSize; y++)
                for (int x = 0; x < m_textureSize; x++)
                {
                    float wx = (x - half) * m_pixelSize, wy = (y - half) * m_pixelSize;
                    m_mapTexture.SetPixel(x, y, GetPixelColor(wg.GetBiome(wx, wy, 0.02f, false)));
                }
        }
        m_mapTexture.Apply();
        m_hasGenerated = true;
        if (!string.IsNullOrEmpty(m_cachedMinimapMetaPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(m_cachedMinimapMetaPath));
            File.WriteAllText(m_cachedMinimapMetaPath, m_textureSize + ";" + m_pixelSize.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }
    public static Color GetPixelColor(Heightmap.Biome biome) => biome switch
    {
        Heightmap.Biome.Meadows => new Color(0.57f, 0.65f, 0.36f), Heightmap.Biome.BlackForest => new Color(0.42f, 0.45f, 0.26f),
        Heightmap.Biome.Swamp => new Color(0.64f, 0.45f, 0.31f), Heightmap.Biome.Mountain => Color.white, Heightmap.Biome.Plains => new Color(0.91f, 0.85f, 0.42f),
        Heightmap.Biome.AshLands => new Color(0.69f, 0.19f, 0.12f), Heightmap.Biome.DeepNorth => new Color(0.85f, 0.95f, 1f),
        Heightmap.Biome.Mistlands => new Color(0.2f, 0.2f, 0.2f), _ => new Color(0f, 0f, 0.3f)
    };
    public void Explore(Vector3 p, float radius)
    {
        WorldToPixel(p, out int cx, out int cy);
        int r = (int)Mathf.Ceil(radius / m_pixelSize);
        // In this stub, a square of pixels is explored around the point, where the game explores a
        // circle of the given radius.
        for (int y = cy - r; y <= cy + r; y++) for (int x = cx - r; x <= cx + r; x++)
            if (x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize) m_explored[y * m_textureSize + x] = true;
    }
    public void ExploreAll() { m_explored.SetAll(true); }
    public void SetMapMode(MapMode mode) => m_mode = mode;
    public void Reset()
    {
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
    }
    public void WorldToPixel(Vector3 p, out int px, out int py)
    {
        int half = m_textureSize / 2;
        px = Mathf.RoundToInt(p.x / m_pixelSize + half);
        py = Mathf.RoundToInt(p.z / m_pixelSize + half);
    }
    /// <summary>The game's saved map: version, size, the explored bits of this player and of the others.</summary>
    public byte[] GetMapData()
    {
        var pkg = new ZPackage();
        // No map pins are written here, unlike the game's map data, which also holds the player's
        // pins.
        pkg.Write(7);
        var inner = new ZPackage();
        inner.Write(m_textureSize);
        for (int i = 0; i < m_explored.Length; i++) inner.Write(m_explored[i]);
        for (int i = 0; i < m_exploredOthers.Length; i++) inner.Write(m_exploredOthers[i]);
        pkg.WriteCompressed(inner);
        return pkg.GetArray();
    }
    public void SetMapData(byte[] data)
    {
        var pkg = new ZPackage(data);
        int version = pkg.ReadInt();
        var inner = version >= 7 ? pkg.ReadCompressedPackage() : pkg;
        int size = inner.ReadInt();
        var ex = new BitArray(size * size);
        var exo = new BitArray(size * size);
        for (int i = 0; i < ex.Length; i++) ex[i] = inner.ReadBool();
        for (int i = 0; i < exo.Length; i++) exo[i] = inner.ReadBool();
        if (size != m_textureSize) return;
        ResetAndExplore(ex, exo);
    }
    public void ResetAndExplore(BitArray explored, BitArray exploredOthers)
    {
        m_explored = new BitArray(explored);
        m_exploredOthers = new BitArray(exploredOthers);
    }
}

public class ClutterSystem : MonoBehaviour
{
    public class PatchData { public Vector3 center; public readonly List<GameObject> m_objects = new List<GameObject>(); public bool m_reset; }
    public static ClutterSystem instance;
    public float m_grassPatchSize = 10f;
    public readonly Dictionary<Vector2Int, PatchData> m_patches = new Dictionary<Vector2Int, PatchData>();
    private void Awake() { instance = this; }
    public Vector3 GetVegPatchCenter(Vector2Int p) => new Vector3(p.x * m_grassPatchSize, 0f, p.y * m_grassPatchSize);
    /// <summary>The game's grass for one patch (only the patch's data here: grass is never drawn).</summary>
    public PatchData GenerateVegPatch(Vector2Int patchID, float size)
    {
        var d = new PatchData { center = GetVegPatchCenter(patchID) };
        m_patches[patchID] = d;
        return d;
    }
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public bool m_devDisabled;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public float m_spawnRadiusMin, m_spawnRadiusMax;
        public string m_requiredGlobalKey = "";
        public string m_requiredEnvironments = "";
        public int m_groupSizeMin = 1, m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public bool m_spawnAtNight = true, m_spawnAtDay = true;
        public float m_minAltitude = -1000f, m_maxAltitude = 1000f, m_minTilt, m_maxTilt = 35f;
        public bool m_inForest = true, m_outsideForest = true;
        public bool m_inLava, m_outsideLava = true, m_canSpawnCloseToPlayer, m_insidePlayerBase;
        public float m_minOceanDepth, m_maxOceanDepth;
        public bool m_huntPlayer;
        public float m_groundOffset = 0.5f;
        public int m_maxLevel = 1, m_minLevel = 1;
        public float m_levelUpMinCenterDistance;
        public float m_overrideLevelupChance = -1f;
        public bool m_foldout;
        public SpawnData Clone() => (SpawnData)MemberwiseClone();
    }
    public static bool m_nospawn;
    public static readonly List<SpawnSystem> m_instances = new List<SpawnSystem>();
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    public ZNetView m_nview;
    public Heightmap m_heightmap;
    private void Awake() { m_nview = GetComponent<ZNetView>(); m_instances.Add(this); }
    private void OnDestroy() => m_instances.Remove(this);

    public void GetPlayersInZone(List<Player> players) => players.AddRange(Player.GetAllPlayers().Where(p => ZoneSystem.GetZone(p.transform.position) == ZoneSystem.GetZone(transform.position)));
    public bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint) => ZoneSystem.instance != null && !ZoneSystem.instance.IsBlocked(spawnPoint);
    public bool FindBaseSpawnPoint(SpawnData spawn, List<Player> allPlayers, out Vector3 spawnCenter, out Player targetPlayer)
    {
        targetPlayer = allPlayers.FirstOrDefault();
        spawnCenter = targetPlayer != null ? targetPlayer.transform.position + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(spawn.m_spawnRadiusMin, Mathf.Max(spawn.m_spawnRadiusMin, spawn.m_spawnRadiusMax)) : Vector3.zero;
        if (targetPlayer == null) return false;
        spawnCenter.y = ZoneSystem.instance.GetGroundHeight(spawnCenter);
        return IsSpawnPointGood(spawn, ref spawnCenter);
    }
    /// <summary>The game's spawn of one creature of a spawn entry at a point.</summary>
    public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        if (critter.m_prefab == null) return;
        var go = Instantiate(critter.m_prefab, spawnPoint + Vector3.up * critter.m_groundOffset, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        var ai = go.GetComponent<BaseAI>();
        if (ai != null && critter.m_huntPlayer) ai.SetHuntPlayer(true);
        var ch = go.GetComponent<Character>();
        // In this stub, the level is drawn evenly between the minimum and maximum, while the game
        // raises the level step by step with a level-up chance.
        if (ch != null && critter.m_maxLevel > 1) ch.SetLevel(UnityEngine.Random.Range(critter.m_minLevel, critter.m_maxLevel + 1));
    }
    /// <summary>The game's spawn pass over one list: each entry whose time has come and whose rules hold spawns near a player.</summary>
    public void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners, string groupSalt = "")
    {
        if (m_nospawn || m_nview == null || !m_nview.IsOwner()) return;
        var players = new List<Player>();
        GetPlayersInZone(players);
        if (players.Count == 0) return;
        var zdo = m_nview.GetZDO();
        foreach (var sd in spawners)
        {
            // In this stub, only enabled state, day or night, biome, interval, chance and the
            // count within 64 m are checked. The game also checks the required global key, the
            // environments, altitude, tilt, forest, lava, ocean depth and group size, which are
            // all skipped here.
            if (!sd.m_enabled || sd.m_prefab == null) continue;
            if (EnvMan.IsDay() ? !sd.m_spawnAtDay : !sd.m_spawnAtNight) continue;
            if ((sd.m_biome & WorldGenerator.instance.GetBiome(transform.position)) == 0) continue;
            string key = "b_" + sd.m_prefab.name + groupSalt;
            long last = zdo.GetLong(key, 0L);
            if ((currentTime.Ticks - last) / TimeSpan.TicksPerSecond < sd.m_spawnInterval) continue;
            zdo.Set(key, currentTime.Ticks);
            if (UnityEngine.Random.Range(0f, 100f) > sd.m_spawnChance) continue;
            int alive = Character.GetAllCharacters().Count(c => c != null && Utils.GetPrefabName(c.gameObject) == sd.m_prefab.name && Vector3.Distance(c.transform.position, transform.position) < 64f);
            if (alive >= sd.m_maxSpawned) continue;
            if (!FindBaseSpawnPoint(sd, players, out var p, out _)) continue;
            Spawn(sd, p, eventSpawners);
        }
    }
    /// <summary>The game's spawn tick: the zone's lists, then the list of the biome modifier where the zone lies.</summary>
    private void Update()
    {
        if (ZNet.instance == null || WorldGenerator.instance == null) return;
        var now = new DateTime((long)(ZNet.instance.GetTimeSeconds() * TimeSpan.TicksPerSecond));
        foreach (var list in m_spawnLists) if (list != null) UpdateSpawnList(list.m_spawners, now, false, "");
        var alt = WorldGenerator.instance.GetBiomeData(transform.position.x, transform.position.z);
        if (alt?.m_spawn != null) UpdateSpawnList(alt.m_spawn, now, false, "m" + alt.m_name);
    }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class SpawnArea : MonoBehaviour { public float m_spawnRadius = 2f; public int m_maxTotal = 3; public float m_levelupChance = 15f; public List<SpawnSystem.SpawnData> m_prefabs = new List<SpawnSystem.SpawnData>(); }

public class Pathfinding : MonoBehaviour
{
    public class NavMeshTile { public Vector3 m_center; public List<Vector3> m_links1 = new List<Vector3>(), m_links2 = new List<Vector3>(); }
    public readonly Queue<Vector3Int> m_queuedAreas = new Queue<Vector3Int>();
    public readonly Queue<NavMeshTile> m_edgeBuildQueue = new Queue<NavMeshTile>();
    public readonly Queue<NavMeshTile> m_linkRemoveQueue = new Queue<NavMeshTile>();
    public readonly Queue<NavMeshTile> m_tileRemoveQueue = new Queue<NavMeshTile>();
    public static Pathfinding instance;
    public readonly Dictionary<Vector3Int, NavMeshTile> m_tiles = new Dictionary<Vector3Int, NavMeshTile>();
    private void Awake() { instance = this; }
}

[Serializable]
public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public bool m_random = true;
    public float m_duration = 60f;
    public bool m_nearBaseOnly = true;
    public bool m_pauseIfNoPlayerInArea = true;
    public float m_eventRange = 96f;
    public float m_spawnerDelay;
    public Heightmap.Biome m_biome;
    public List<string> m_requiredGlobalKeys = new List<string>();
    public List<string> m_notRequiredGlobalKeys = new List<string>();
    public string m_startMessage = "", m_endMessage = "", m_forceEnvironment = "", m_forceMusic = "";
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    public float m_time;
    public bool m_active;
    public Vector3 m_pos;
    public bool m_firstActivation = true;
    public RandomEvent Clone()
    {
        var c = (RandomEvent)MemberwiseClone();
        c.m_spawn = m_spawn.Select(s => s.Clone()).ToList();
        c.m_requiredGlobalKeys = new List<string>(m_requiredGlobalKeys);
        c.m_notRequiredGlobalKeys = new List<string>(m_notRequiredGlobalKeys);
        return c;
    }
    public virtual void OnActivate() { if (m_firstActivation) { m_firstActivation = false; if (m_startMessage != "") MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, m_startMessage); } }
    public virtual void OnStop() { if (m_endMessage != "") MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, m_endMessage); }
    public virtual bool Update(bool server, bool active, bool playerInArea, float dt)
    {
        if (m_pauseIfNoPlayerInArea && !playerInArea) return false;
        m_time += dt;
        return m_duration > 0f && m_time > m_duration;
    }
    public Vector3 GetPos() => m_pos;
    public float GetTime() => m_time;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    public RandomEvent m_randomEvent;
    public RandomEvent m_activeEvent => GetActiveEvent();
    public List<SpawnSystem.SpawnData> GetCurrentSpawners() => GetActiveEvent()?.m_spawn;
    public float m_eventIntervalMin = 60f;
    private void Awake() { instance = this; }
    /// <summary>
    /// In this stub, no event is ever rolled on a timer; an event starts only through
    /// SetRandomEvent or SetRandomEventByName, unlike the game, which picks random events at
    /// intervals.
    /// </summary>
    public void Start() { }
    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;
    public RandomEvent GetActiveEvent() => m_randomEvent != null && m_randomEvent.m_active ? m_randomEvent : null;
    public bool HaveActiveEvent() => GetActiveEvent() != null;
    public RandomEvent GetEvent(string name) => m_events.FirstOrDefault(e => e.m_name == name);
    public void SetRandomEventByName(string name, Vector3 pos)
    {
        var ev = GetEvent(name);
        if (ev == null) return;
        SetRandomEvent(ev.Clone(), pos);
    }
    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        if (m_randomEvent != null) { m_randomEvent.OnStop(); m_randomEvent = null; }
        if (ev == null) return;
        ev.m_pos = pos;
        ev.m_time = 0f;
        m_randomEvent = ev;
    }
    public void ResetRandomEvent() => SetRandomEvent(null, Vector3.zero);
    public static bool InEvent(RandomEvent ev, Vector3 point) => Vector3.Distance(new Vector3(point.x, 0, point.z), new Vector3(ev.m_pos.x, 0, ev.m_pos.z)) < ev.m_eventRange;
    /// <summary>The game's event tick on the server: time runs while a player is in range; at the end the event stops.</summary>
    private void FixedUpdate()
    {
        if (m_randomEvent == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
        bool inArea = Player.GetAllPlayers().Any(p => InEvent(m_randomEvent, p.transform.position));
        if (!m_randomEvent.m_active && inArea) { m_randomEvent.m_active = true; m_randomEvent.OnActivate(); }
        if (m_randomEvent.Update(true, m_randomEvent.m_active, inArea, Time.fixedDeltaTime))
        {
            var ev = m_randomEvent;
            m_randomEvent = null;
            ev.m_active = false;
            ev.OnStop();
        }
    }
}
