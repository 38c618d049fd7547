/*
 * Adds ring vegetation and creature spawns for tiers 9 to 12, plus three patches that shape the
 * ring. AdicionaVegetacao builds tier 9 from a fixed table, cloning native entries when they
 * exist, then hands off to VegetacaoDosOutrosTiers, which copies filtered native Mistlands or
 * AshLands vegetation into tiers 10, 11 and 12. Entries are tagged through AltBiomeParent, so each
 * call can first remove its earlier output. ConfiguraNascimentos replaces each tier's spawn list,
 * and Nasce reads the tier from the shared _tier field set by ConfiguraTier. The patches block
 * spawns near the camp, clear arena points and suppress grass.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using CysaNia.Criaturas;

namespace CysaNia.Mundo
{
    // Vegetacao e criaturas do Ermos de Ossos e dos outros tiers do anel.
    internal static class Ermos
    {
        /// <summary>
        /// One row of the tier 9 table: the prefab name, Min and Max copied into m_min and m_max,
        /// the scale range, and the maximum tilt in degrees.
        /// </summary>
        private struct Veg
        {
            public string Prefab; public int Min, Max;
            public float EscMin, EscMax;          // escala
            public float Inclinacao;               // graus
            public Veg(string prefab, int min, int max, float escMin, float escMax, float inclinacao = 35f)
            { Prefab = prefab; Min = min; Max = max; EscMin = escMin; EscMax = escMax; Inclinacao = inclinacao; }
        }

        /// <summary>
        /// Rows whose prefab is not found in ZNetScene are skipped with a warning, so a missing
        /// prefab only shrinks the set.
        /// </summary>
        private static readonly Veg[] Vegetacao =
        {
            new Veg("AshlandsTree1",   1, 3, 0.8f, 1.5f, 35f),
            new Veg("AshlandsTree3",   0, 2, 1f,   2f,   35f),
            new Veg("AshlandsTree6",   0, 1, 1.5f, 2.5f, 30f),
            new Veg("AshlandsBranch1", 1, 3, 1f,   2.5f, 45f),
            new Veg("AshlandsBranch2", 0, 2, 0.8f, 1.2f, 45f),
            new Veg("LargeBone",       1, 3, 1.2f, 1.8f, 40f),
            new Veg("LargeBone_half01", 0, 2, 1.2f, 1.6f, 40f),
            new Veg("LargeBone_half02", 0, 2, 1.2f, 1.6f, 40f),
            new Veg("giant_ribs",      0, 1, 1f, 1f, 25f),
            new Veg("giant_skull",     0, 1, 1f, 1f, 25f),
            new Veg("giant_helmet1",   0, 1, 1f, 1f, 25f),
            new Veg("giant_helmet2",   0, 1, 1f, 1f, 25f),
            new Veg("giant_sword1",    0, 1, 1f, 1f, 25f),
            new Veg("giant_sword2",    0, 1, 1f, 1f, 25f),
            new Veg("Skull1",          2, 5, 0.8f, 1.2f, 45f),
            new Veg("Skull2",          0, 2, 0.8f, 1.2f, 45f),
            new Veg("Charredskull",    1, 3, 1.2f, 1.4f, 45f),
            new Veg("Ashlands_rock1",  0, 2, 1.2f, 2f, 40f),
            new Veg("Ashlands_Pillar4",                     0, 1, 1f, 1f, 20f),
            new Veg("Ashlands_ArchRoofDamaged",             0, 1, 1f, 1f, 20f),
            new Veg("Ashlands_Ruins_Wall_Windows_Broken_4x6", 0, 1, 1f, 1f, 20f),
            new Veg("Helheim_VeioSepulcral", 0, 1, 1f, 1.3f, 30f)
        };
        /// <summary>
        /// Matches prefixes only and is case-sensitive; every row it matches gets its Min and Max
        /// overwritten in AdicionaVegetacao.
        /// </summary>
        private static bool Rara(string prefab)
        {
            return prefab.StartsWith("giant_")
                || prefab.StartsWith("Ashlands_Pillar") || prefab.StartsWith("Ashlands_Arch")
                || prefab.StartsWith("Ashlands_Ruins");
        }

        /// <summary>
        /// Count from the last AdicionaVegetacao call, including only rows whose prefab was found.
        /// </summary>
        internal static int VegetacaoCriada { get; private set; }

        internal static void AdicionaVegetacao(ZoneSystem zs)
        {
            // Dropping the entries tagged helheim_t9 first means a repeat call replaces the tier
            // instead of adding a second copy.
            zs.m_vegetation.RemoveAll(v => v != null && v.AltBiomeParent == "helheim_t9");
            int criados = 0;
            foreach (Veg v in Vegetacao)
            {
                GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(v.Prefab) : null;
                if (pf == null) { Plugin.Log.LogWarning("[Ermos] '" + v.Prefab + "' nao existe; fica de fora."); continue; }
                // Parte da entrada nativa do prefab, quando existe.
                ZoneSystem.ZoneVegetation nativa = zs.m_vegetation.Find(x => x != null && x.m_prefab == pf && x.AltBiomeParent == null);
                // A clone keeps every native setting not overwritten below; without a native
                // entry, the defaults of a new ZoneVegetation apply.
                ZoneSystem.ZoneVegetation z = nativa != null ? nativa.Clone() : new ZoneSystem.ZoneVegetation();
                z.m_name = "helheim_t9_" + v.Prefab;
                z.m_prefab = pf;
                z.m_enable = true;
                z.m_min = v.Min;
                z.m_max = v.Max;
                z.m_scaleMin = v.EscMin;
                z.m_scaleMax = v.EscMax;
                // Each entry targets the engine biome that Setores maps tier 9 to.
                z.m_biome = Setores.BiomaDeMotor(9);
                z.m_biomeArea = Heightmap.BiomeArea.Everything;
                z.m_minAltitude = -1000f;
                z.m_maxAltitude = 1000f;
                z.m_minVegetation = 0; z.m_maxVegetation = 0;
                z.m_minOceanDepth = 0; z.m_maxOceanDepth = 0;
                // Only the upper tilt comes from the table; for example, AshlandsBranch1 may stand
                // on slopes up to 45 degrees, but the ruin pieces only up to 20.
                z.m_minTilt = 0; z.m_maxTilt = v.Inclinacao;             // inclinacao
                z.m_inForest = false;
                z.m_minDistanceFromCenter = 0; z.m_maxDistanceFromCenter = 0;
                z.m_surroundCheckVegetation = false;
                z.m_forcePlacement = false;
                bool ossada = v.Prefab.StartsWith("Skull") || v.Prefab.Contains("Charredskull");
                // Caveiras em grupos de ate 3; 1 para o resto.
                z.m_groupSizeMin = 1; z.m_groupSizeMax = ossada ? 3 : 1;
                // Bone groups of up to 3 share a 3 m radius; everything else is placed singly.
                z.m_groupRadius = ossada ? 3f : 0f;
                // Overrides the table row: every row matched here lists 0 to 1, which becomes 0 to
                // 0.35.
                if (Rara(v.Prefab)) { z.m_min = 0f; z.m_max = 0.35f; }
                // Same kind of override for one prefab, with 0 to 1 becoming 0 to 0.55.
                if (v.Prefab == "Helheim_VeioSepulcral") { z.m_min = 0f; z.m_max = 0.55f; }
                // This tag is what the RemoveAll at the start matches on a later call.
                z.AltBiomeParent = "helheim_t9";
                zs.m_vegetation.Add(z);
                criados++;
            }
            Plugin.Log.LogInfo($"[Ermos] {criados} vegetacoes do Ermos de Ossos.");
            VegetacaoCriada = criados;
            // Runs after tier 9 is added; because those entries carry AltBiomeParent, the copy
            // pass skips them.
            VegetacaoDosOutrosTiers(zs);
        }

        // Bioma do jogo de onde cada tier copia a vegetacao.
        private static Heightmap.Biome Fonte(int tier) => tier == 10 ? Heightmap.Biome.Mistlands : Heightmap.Biome.AshLands;

        /// <summary>
        /// Number of entries created per tier by the last copy pass, overwritten on each run.
        /// </summary>
        internal static readonly System.Collections.Generic.Dictionary<int, int> VegetacaoPorTier =
            new System.Collections.Generic.Dictionary<int, int>();

        /// <summary>
        /// Lower-case fragments: a native prefab whose lower-cased name contains any of them, even
        /// inside a longer word, is not copied.
        /// </summary>
        private static readonly string[] Fora =
        {
            "pickable", "copper", "silver", "tin", "iron", "obsidian", "flametal", "marble",
            "mushroom", "jute", "spawner", "lava", "grausten", "vein", "mine", "ore",
            "crystal", "magecap", "sap", "excavation", "yggdrasil", "giant_brain",
            "tar", "cloudberry", "fiddlehead", "vineberry", "smoke", "geyser", "statue",
            "dvergr", "seeker", "tick"
        };

        /// <summary>
        /// Rebuilds tiers 10, 11 and 12 in that order. Copies made for an earlier tier are already
        /// in m_vegetation, but their AltBiomeParent keeps later tiers from copying them again.
        /// </summary>
        private static void VegetacaoDosOutrosTiers(ZoneSystem zs)
        {
            foreach (int tier in new int[] { 10, 11, 12 })
            {
                string pai = "helheim_t" + tier;
                // Clears this tier's previous copies, so the result does not grow with each call.
                zs.m_vegetation.RemoveAll(v => v != null && v.AltBiomeParent == pai);
                Heightmap.Biome fonte = Fonte(tier);
                var jaFeito = new HashSet<string>();
                var novos = new List<ZoneSystem.ZoneVegetation>();
                foreach (ZoneSystem.ZoneVegetation v in zs.m_vegetation)
                {
                    if (v == null || v.m_prefab == null || !v.m_enable) continue;
                    if (v.AltBiomeParent != null) continue;            // ja e de outro tier
                    // Bitmask test: the native entry must include the source biome, either alone
                    // or together with others.
                    if ((v.m_biome & fonte) == 0) continue;
                    // Entries marked for every biome are left out.
                    if (v.m_biome == Heightmap.Biome.All) continue;
                    string nome = v.m_prefab.name;
                    string low = nome.ToLowerInvariant();
                    bool deFora = false;
                    foreach (string p in Fora) if (low.Contains(p)) { deFora = true; break; }
                    if (deFora) continue;
                    // Also checks inactive children, so a prefab with a Pickable component
                    // anywhere in it is excluded.
                    if (v.m_prefab.GetComponentInChildren<Pickable>(true) != null) continue; // pega
                    // HashSet.Add returns false for a repeat, so only the first native entry per
                    // prefab name is copied.
                    if (!jaFeito.Add(nome)) continue;                  // uma entrada por prefab
                    // Density is capped at 2: a native max of 5 becomes 2, while 0.5 stays 0.5.
                    novos.Add(Copia(v, tier, pai, Mathf.Min(v.m_max, 2f)));
                }
                // Tier 12 also gets some bone props, each added only if a native entry exists and
                // the name was not already copied above; giant pieces get a max of 0.35, the rest
                // 2.
                if (tier == 12)
                {
                    foreach (string q in new[] { "LargeBone", "Skull1", "Charredskull", "giant_skull", "giant_ribs" })
                    {
                        GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(q) : null;
                        ZoneSystem.ZoneVegetation nativa = pf != null
                            ? zs.m_vegetation.Find(x => x != null && x.m_prefab == pf && x.AltBiomeParent == null)
                            : null;
                        if (nativa != null && jaFeito.Add(q))
                            novos.Add(Copia(nativa, tier, pai, q.StartsWith("giant_") ? 0.35f : 2f));
                    }
                }
                // Added after the loop, because m_vegetation is being enumerated inside it and
                // cannot change during the foreach.
                zs.m_vegetation.AddRange(novos);
                VegetacaoPorTier[tier] = novos.Count;
                Plugin.Log.LogInfo($"[Ermos] tier {tier} ({Setores.Nome(tier)}): {novos.Count} vegetacoes de {fonte}: "
                    + string.Join(", ", novos.ConvertAll(x => x.m_prefab.name)));
            }
        }

        /// <summary>
        /// Starts from a clone and resets biome, density, altitude and placement limits to the
        /// ring's values, keeping the source's scale, tilt and group radius. Min is always 0 and
        /// the group size is capped at 2, so a native group of 5 becomes 1 to 2.
        /// </summary>
        private static ZoneSystem.ZoneVegetation Copia(ZoneSystem.ZoneVegetation v, int tier, string pai, float max)
        {
            ZoneSystem.ZoneVegetation z = v.Clone();
            z.m_name = pai + "_" + v.m_prefab.name;
            z.m_enable = true;
            z.m_min = 0f; z.m_max = max;
            z.m_biome = Setores.BiomaDeMotor(tier);
            z.m_biomeArea = Heightmap.BiomeArea.Everything;
            z.m_minAltitude = -1000f; z.m_maxAltitude = 1000f;
            z.m_minVegetation = 0; z.m_maxVegetation = 0;
            z.m_minOceanDepth = 0; z.m_maxOceanDepth = 0;
            z.m_inForest = false;
            z.m_minDistanceFromCenter = 0; z.m_maxDistanceFromCenter = 0;
            z.m_surroundCheckVegetation = false;
            z.m_groupSizeMin = 1; z.m_groupSizeMax = Mathf.Min(v.m_groupSizeMax, 2);
            z.AltBiomeParent = pai;
            return z;
        }

        internal static void ConfiguraNascimentos()
        {
            // Each lambda runs only inside ConfiguraTier, after _tier is set, so its Nasce calls
            // pick up that tier's biome. The arguments after the name are max alive, interval,
            // chance, group min, group max and max level.
            ConfiguraTier(9, () => new[]
            {
                Nasce("Helheim_Carnical", 7, 60f, 70f, 2, 4, 2, dia: true, noite: true),
                Nasce("Helheim_Arqueiro", 4, 90f, 50f, 1, 2, 2, dia: true, noite: true),
                Nasce("Helheim_Guardiao", 2, 180f, 35f, 1, 1, 1, dia: true, noite: true),
                Nasce("Helheim_Espectro", 3, 100f, 55f, 1, 1, 1, dia: false, noite: true, caca: true),
                Nasce("Helheim_Colosso", 1, 600f, 12f, 1, 1, 1, dia: true, noite: true),
                Nasce("Helheim_Lobo", 6, 120f, 40f, 2, 3, 2, dia: true, noite: true),
                Nasce("Helheim_Abutre", 3, 150f, 35f, 1, 2, 1, dia: true, noite: true),
                Nasce("Helheim_Lebre", 5, 60f, 60f, 1, 2, 1, dia: true, noite: true),
                Nasce("Crow", 6, 90f, 50f, 2, 4, 1, dia: true, noite: false)
            });

            ConfiguraTier(10, () => new[]
            {
                Nasce("Helheim_Tecelao", 6, 70f, 65f, 2, 3, 2),
                Nasce("Helheim_Carrapato", 8, 50f, 70f, 2, 4, 2),
                Nasce("Helheim_Soldado", 2, 180f, 35f, 1, 1, 1),
                Nasce("Helheim_Gjall", 1, 600f, 12f, 1, 1, 1),
                Nasce("Helheim_Espectro", 2, 120f, 45f, 1, 1, 1, dia: false, noite: true, caca: true),
                Nasce("Helheim_Lebre", 4, 70f, 50f, 1, 2, 1),
                Nasce("Crow", 4, 90f, 40f, 2, 3, 1, dia: true, noite: false)
            });

            ConfiguraTier(11, () => new[]
            {
                Nasce("Helheim_Mineiro", 7, 60f, 70f, 2, 4, 2),
                Nasce("Helheim_Besteiro", 4, 90f, 50f, 1, 2, 2),
                Nasce("Helheim_Fundidor", 3, 120f, 40f, 1, 1, 1),
                Nasce("Helheim_Morgen", 1, 600f, 12f, 1, 1, 1),
                Nasce("Helheim_Asksvin", 5, 100f, 45f, 2, 3, 1),
                Nasce("Helheim_Abutre", 3, 150f, 35f, 1, 2, 1)
            });

            ConfiguraTier(12, () => new[]
            {
                Nasce("Helheim_Condenado", 7, 60f, 70f, 2, 4, 2),
                Nasce("Helheim_Contorcido", 8, 50f, 70f, 2, 4, 2),
                Nasce("Helheim_Lodo", 4, 90f, 50f, 1, 2, 2),
                Nasce("Helheim_Valquiria", 1, 600f, 12f, 1, 1, 1),
                Nasce("Helheim_Alma", 3, 100f, 55f, 1, 1, 1, dia: false, noite: true, caca: true),
                Nasce("Helheim_Abutre", 2, 150f, 30f, 1, 2, 1)
            });
        }

        private static void ConfiguraTier(int tier, Func<SpawnSystem.SpawnData[]> lista)
        {
            AltBiome a = Setores.Alt(tier);
            a.m_spawn = new List<SpawnSystem.SpawnData>();
            // The list is replaced before this check, so turning the option off leaves the tier
            // with no spawns rather than stale ones.
            if (!Cfg.CriaturasNascem.Value) return;
            _tier = tier;
            // Null results from Nasce, which mean missing prefabs, are dropped.
            foreach (SpawnSystem.SpawnData sd in lista()) if (sd != null) a.m_spawn.Add(sd);
            // Reset to the default, so Nasce calls made outside ConfiguraTier fall back to tier 9.
            _tier = 9;
            Plugin.Log.LogInfo($"[Ermos] tier {tier}: {a.m_spawn.Count} criaturas nascem em {Setores.Nome(tier)}.");
        }

        /// <summary>
        /// The tier that Nasce writes into m_biome; it only holds another value while ConfiguraTier
        /// is running.
        /// </summary>
        private static int _tier = 9;

        private static SpawnSystem.SpawnData Nasce(string prefab, int max, float intervalo, float chance,
            int grupoMin, int grupoMax, int nivelMax, bool dia = true, bool noite = true, bool caca = false)
        {
            // The mod's own creature registry is asked first, then ZNetScene; a missing prefab
            // gives a warning and null.
            GameObject go = Criaturas.Criaturas.Prefab(prefab) ?? ZNetScene.instance?.GetPrefab(prefab);
            if (go == null) { Plugin.Log.LogWarning($"[Ermos] '{prefab}' nao existe; fica fora dos nascimentos."); return null; }
            var s = new SpawnSystem.SpawnData();
            s.m_name = "Helheim " + prefab;
            s.m_enabled = true;
            s.m_prefab = go;
            s.m_biome = Setores.BiomaDeMotor(_tier);
            s.m_biomeArea = Heightmap.BiomeArea.Everything;
            s.m_maxSpawned = max;
            s.m_spawnInterval = intervalo;
            s.m_spawnChance = chance;
            // Spawn distance, radii, group radius, altitude, tilt and minimum level are the same
            // for every creature; only the arguments vary per entry.
            s.m_spawnDistance = 25f;
            s.m_spawnRadiusMin = 35f;
            s.m_spawnRadiusMax = 70f;
            s.m_groupSizeMin = grupoMin;
            s.m_groupSizeMax = grupoMax;
            s.m_groupRadius = 4f;
            s.m_spawnAtDay = dia;
            s.m_spawnAtNight = noite;
            s.m_minAltitude = -1000f; s.m_maxAltitude = 1000f;
            s.m_maxTilt = 40f;
            s.m_minLevel = 1; s.m_maxLevel = nivelMax;
            s.m_huntPlayer = caca;
            return s;
        }

        /// <summary>
        /// Compares horizontal position only (x and z), so height does not matter; any point under
        /// 60 m from the camp centre counts.
        /// </summary>
        internal static bool PertoDoAcampamento(Vector3 p)
            => Vector2.Distance(new Vector2(p.x, p.z), Anel.CentroDoAcampamento()) < 60f;
    }

    // Nenhum nascimento perto do acampamento.
    [HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
    internal static class SpawnSystem_IsSpawnPointGood_HelheimPatch
    {
        private static void Postfix(ref Vector3 spawnPoint, ref bool __result)
        {
            // Can only turn an accepted spawn point into a rejected one, never the reverse.
            if (__result && Estado.Ativo && Ermos.PertoDoAcampamento(spawnPoint)) __result = false;
        }
    }

    // A arena do anel fica livre de vegetacao e locais.
    [HarmonyPatch(typeof(ZoneSystem), "InsideClearArea")]
    internal static class ZoneSystem_InsideClearArea_ArenaPatch
    {
        private static void Postfix(Vector3 point, ref bool __result)
        {
            // Only turns false into true, for points inside the ring that NumaArena accepts with
            // the argument 6.
            if (!__result && Estado.Ativo && Anel.NoAnel(point) && Anel.NumaArena(point, 6f))
                __result = true;
        }
    }

    // Sem grama no anel, exceto no tier 10.
    [HarmonyPatch(typeof(ClutterSystem), "GenerateVegPatch")]
    internal static class ClutterSystem_GenerateVegPatch_HelheimPatch
    {
        private static bool Prefix(ClutterSystem __instance, Vector2Int patchID, ref ClutterSystem.PatchData __result)
        {
            if (!Estado.Ativo) return true;
            Vector3 centro = __instance.GetVegPatchCenter(patchID);
            // The patch centre decides: outside the ring, or in tier 10, the game builds the grass
            // as usual.
            if (!Anel.NoAnel(centro) || Anel.Tier(centro) == 10) return true;
            // Returning false skips the game's method and leaves null as the patch result.
            __result = null;
            return false;
        }
    }
}
