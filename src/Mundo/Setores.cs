/*
 * Gives each Helheim tier one alternate biome with a display name, an engine biome, a terrain
 * texture and a forced environment. It is wrapped in a BiomeSector placed midway across the ring.
 * De builds both on first request and caches them by tier, so later calls return the same objects.
 * MontaListas filters the world's vegetation for the ring by configured allow and veto substrings.
 * It also collects every non-Helheim location name as blocked and copies that list into each
 * tier's modifier. Modifiers created after it run receive the list in De.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaNia.Mundo
{
    /// <summary>
    /// Setores: um bioma alternativo por tier, guardado e reaproveitado.
    /// </summary>
    internal static class Setores
    {
        /// <summary>
        /// Only tiers 9 to 12 have their own names; any other tier falls back to the generic one.
        /// </summary>
        internal static string Nome(int tier)
        {
            switch (tier)
            {
                case 9:  return "Ermos de Ossos";
                case 10: return "Mata da Ninhada";
                case 11: return "Minas Caídas";
                case 12: return "Coração de Helheim";
                default: return "Helheim";
            }
        }

        /// <summary>Bioma de motor usado como base.</summary>
        internal static Heightmap.Biome BiomaDeMotor(int tier) => tier switch
        {
            10 => Heightmap.Biome.BlackForest,
            _  => Heightmap.Biome.Plains
        };

        /// <summary>Textura de terreno usada no setor.</summary>
        internal static Heightmap.Biome Textura(int tier) => tier switch
        {
            10 => Heightmap.Biome.Mistlands,
            9  => Heightmap.Biome.Swamp,
            _  => Heightmap.Biome.AshLands
        };

        /// <summary>Instanciados uma vez e guardados, para ser sempre o mesmo objeto.</summary>
        static readonly Dictionary<int, BiomeSector> _setores = new Dictionary<int, BiomeSector>();
        /// <summary>
        /// Filled together with _setores under the same tier key, so Alt and Modificadores can
        /// index it right after calling De.
        /// </summary>
        static readonly Dictionary<int, AltBiome>    _alts    = new Dictionary<int, AltBiome>();

        internal static BiomeSector De(int tier)
        {
            // A cached tier returns at once, so name, biomes and environment are fixed when the
            // tier is first built.
            if (_setores.TryGetValue(tier, out var setor)) return setor;

            var alt = new AltBiome
            {
                m_name               = $"helheim_t{tier}",
                m_biome              = BiomaDeMotor(tier),
                m_nameOverride       = Nome(tier),
                m_forceEnvironment   = Ambiente.NomeDoAmbiente(tier),
                m_terrainTextureOverride = Textura(tier),
                m_levelUpChanceMultiplier = 1f
            };

            setor = new BiomeSector(null, BiomaDeMotor(tier));
            setor.AddModifier(alt);
            // A distancia fica no meio do anel.
            setor.DistanceFromCenter = (Anel.Rin + Anel.Rout) * 0.5f;
            _alts[tier] = alt;
            // Each AltBiome receives its own copy of the block list, so changing one modifier's
            // list leaves the others untouched.
            _setores[tier] = setor;

            // Estruturas do jogo base ficam bloqueadas no setor.
            if (_bloqueioLoc != null)
                alt.m_blockLocationNames = new List<string>(_bloqueioLoc);
            return setor;
        }

        internal static AltBiome Alt(int tier)
        {
            De(tier);
            return _alts[tier];
        }

        /// <summary>
        /// Walks Anel.Tiers and builds any missing tier lazily as the caller enumerates.
        /// </summary>
        internal static IEnumerable<AltBiome> Modificadores()
        {
            foreach (int tier in Anel.Tiers())
            {
                De(tier);
                yield return _alts[tier];
            }
        }

        /// <summary>Vegetacao permitida no Anel: a do Helheim e a que passa pelos filtros da configuracao.</summary>
        internal static List<ZoneSystem.ZoneVegetation> VegetacaoDoAnel { get; private set; }

        /// <summary>Estruturas fora do Helheim que nao nascem no Anel.</summary>
        static List<string> _bloqueioLoc;

        internal static void MontaListas(ZoneSystem zs)
        {
            var perm = Trechos(Cfg.VegetacaoPermitida.Value);
            var veto = Trechos(Cfg.VegetacaoProibida.Value);
            var lista = new List<ZoneSystem.ZoneVegetation>();
            // Entries from Helheim alt biomes are always kept. Any other entry needs its name or
            // prefab name to contain an allowed substring and no vetoed one, so an empty allow
            // setting keeps only Helheim vegetation. Matching is case-sensitive.
            foreach (var v in zs.m_vegetation)
            {
                if (v == null) continue;
                if (v.AltBiomeParent != null && v.AltBiomeParent.StartsWith("helheim_"))
                { lista.Add(v); continue; }
                string nome = v.m_name ?? "";
                string prefab = v.m_prefab != null ? v.m_prefab.name : "";
                if (Tem(perm, nome, prefab) && !Tem(veto, nome, prefab)) lista.Add(v);
            }
            VegetacaoDoAnel = lista;

            // Rebuilt on each call. Each non-Helheim location name appears once, even when several
            // entries share it.
            _bloqueioLoc = new List<string>();
            foreach (var l in zs.m_locations)
            {
                if (l == null) continue;
                if (l.AltBiomeParent != null && l.AltBiomeParent.StartsWith("helheim_")) continue;
                if (!_bloqueioLoc.Contains(l.m_name)) _bloqueioLoc.Add(l.m_name);
            }
            foreach (var a in Modificadores()) a.m_blockLocationNames = new List<string>(_bloqueioLoc);

            Plugin.Log.LogInfo($"[Setores] anel: {lista.Count} de {zs.m_vegetation.Count} vegetacoes permitidas; {_bloqueioLoc.Count} estruturas do jogo base bloqueadas.");
        }

        /// <summary>
        /// -1 means MontaListas has not run yet, as distinct from 0 blocked structures.
        /// </summary>
        internal static int EstruturasBloqueadas => _bloqueioLoc != null ? _bloqueioLoc.Count : -1;

        static List<string> Trechos(string txt)
        {
            var l = new List<string>();
            // Splits on commas and semicolons, trims each piece and drops blanks; null reads as
            // empty. For example, "Pine, Bush;;" yields Pine and Bush.
            foreach (var t in (txt ?? "").Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries))
                if (t.Trim().Length > 0) l.Add(t.Trim());
            return l;
        }

        /// <summary>
        /// Returns true on the first substring found in either the name or the prefab name.
        /// </summary>
        static bool Tem(List<string> trechos, string nome, string prefab)
        {
            foreach (var t in trechos)
                if (nome.Contains(t) || prefab.Contains(t)) return true;
            return false;
        }
    }
}
