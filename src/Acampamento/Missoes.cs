/*
 * Builds the daily Helheim quests shown by the tier-9 quest NPC: a common-monster hunt, a material
 * delivery and an elite hunt, drawn from the content tier the expedition has reached. Hoje keeps
 * one generated list per day and per content tier. Gera seeds its random generator from the world
 * UID, the day and the tier, so the same world produces the same quests. Each generated quest is
 * merged with the player's active and completed quests before it is returned. The Harmony patches
 * send tier-9 TodayFor calls here, switch off the tier-9 hunt, retitle the NPC window, name tiers
 * 9 to 12 "Helheim" and drop the cache on Player.Load.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimMMO;
using ValheimMMO.Config;
using ValheimMMO.Quests;

namespace CysaNia.Acampamento
{
    // Missões diárias de Helheim (tiers 9..12), entregues pelo QuestNpc do
    // tier 9: uma caçada comum, uma entrega de material e uma caçada ao
    // elite do setor em que a expedição está.
    internal static class Missoes
    {
        // o que cada tier de Helheim pede: os comuns do setor e o elite
        internal sealed class Conteudo
        {
            /// <summary>
            /// Common monster prefabs of the sector; Escolhe picks one for the hunt.
            /// </summary>
            public string[] Comuns;
            /// <summary>
            /// Elite prefabs of the sector; Escolhe picks one for the elite hunt.
            /// </summary>
            public string[] Elites;
        }

        /// <summary>
        /// Content for tiers 9 to 12. Gera returns an empty list for a tier that is not listed
        /// here.
        /// </summary>
        internal static readonly Dictionary<int, Conteudo> PorTier = new Dictionary<int, Conteudo>
        {
            { 9,  new Conteudo { Comuns = new[] { "Helheim_Carnical", "Helheim_Arqueiro", "Helheim_Guardiao",
                                                   "Helheim_Espectro", "Helheim_Lobo", "Helheim_Abutre" },
                                 Elites = new[] { "Helheim_Colosso" } } },
            { 10, new Conteudo { Comuns = new[] { "Helheim_Tecelao", "Helheim_Carrapato", "Helheim_Soldado" },
                                 Elites = new[] { "Helheim_Gjall" } } },
            { 11, new Conteudo { Comuns = new[] { "Helheim_Mineiro", "Helheim_Besteiro",
                                                   "Helheim_Fundidor", "Helheim_Asksvin" },
                                 Elites = new[] { "Helheim_Morgen" } } },
            { 12, new Conteudo { Comuns = new[] { "Helheim_Condenado", "Helheim_Contorcido",
                                                   "Helheim_Lodo", "Helheim_Alma" },
                                 Elites = new[] { "Helheim_Valquiria" } } },
        };

        // só prefabs que realmente existem no jogo valem na tarefa
        private static Character Criatura(string prefab)
        {
            // Null when the scene is not up, the prefab is unknown or it has no Character.
            return ZNetScene.instance?.GetPrefab(prefab)?.GetComponent<Character>();
        }

        /// <summary>
        /// Filters the pool down to existing creatures before drawing. rng is only advanced when at
        /// least one creature exists; otherwise the method returns null and Gera skips that quest.
        /// </summary>
        private static string Escolhe(System.Random rng, string[] pool)
        {
            var ok = new List<string>();
            for (int i = 0; i < pool.Length; i++)
            {
                if (Criatura(pool[i]) != null) { ok.Add(pool[i]); }
            }
            return ok.Count > 0 ? ok[rng.Next(ok.Count)] : null;
        }

        // todo material de entrega conta como do tier 9
        internal static int TierDoMaterial(string prefab)
        {
            // Every material lands in tier 9. Entregas(10..12) is therefore always empty, and
            // Gera's fallback loop walks down to tier 9.
            return 9;
        }

        // materiais de entrega lidos da config (item=valor), com o tier de cada um
        private static readonly List<(string item, int valor, int tier)> _valores =
            new List<(string item, int valor, int tier)>();
        /// <summary>
        /// The last config string parsed; the list is rebuilt only when the config text changes.
        /// </summary>
        private static string _valoresLidos;

        // a fronteira da expedição, ou o tier mais alto abaixo dela que tenha conteúdo
        internal static int TierDoConteudo()
        {
            // The frontier is at least 9, and tiers 9 to 12 all have content, so this normally
            // returns the frontier itself.
            int fronteira = Progresso.Fronteira();
            for (int t = fronteira; t >= 9; t--) { if (PorTier.ContainsKey(t)) { return t; } }
            return 9;
        }

        private static List<(string, int)> Entregas(int tier)
        {
            string cru = Cfg.MissaoValores?.Value ?? "";
            if (cru != _valoresLidos)
            {
                _valoresLidos = cru;
                _valores.Clear();
                // Pairs are split on ',' or ';', and each must be exactly item=positive integer.
                // For "Ferro=5;X=0;Y" only Ferro=5 is kept.
                string[] pares = cru.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < pares.Length; i++)
                {
                    string[] kv = pares[i].Split('=');
                    if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out int v) && v > 0)
                    {
                        string it = kv[0].Trim();
                        _valores.Add((it, v, TierDoMaterial(it)));
                    }
                }
            }
            var res = new List<(string, int)>();
            for (int i = 0; i < _valores.Count; i++)
            {
                (string it, int v, int t) = _valores[i];
                if (t != tier) { continue; }
                // só materiais existentes no jogo
                if (ObjectDB.instance?.GetItemPrefab(it) == null) { continue; }
                res.Add((it, v));
            }
            return res;
        }

        /// <summary>
        /// Dia and Tier together form the key; Lista holds the generated quest objects, which are
        /// reused across calls.
        /// </summary>
        private sealed class Cache { public int Dia; public int Tier; public List<Quest> Lista; }
        private static Cache _cache;
        internal static void LimpaCache() { _cache = null; }

        // as missões de hoje, geradas uma vez por dia e por tier; as já
        // aceitas vêm do estado do jogador
        internal static List<Quest> Hoje(Player player)
        {
            QuestSystem.EnsureLoaded(player);
            int dia = QuestSystem.CurrentDay(), tier = TierDoConteudo();
            // Regenerated when the day changes or the frontier moves to another content tier.
            if (_cache == null || _cache.Dia != dia || _cache.Tier != tier)
            {
                _cache = new Cache { Dia = dia, Tier = tier, Lista = Gera(dia, tier) };
            }
            var lista = new List<Quest>();
            for (int i = 0; i < _cache.Lista.Count; i++)
            {
                Quest q = _cache.Lista[i];
                // An accepted quest with the same Id replaces the generated copy, so its progress
                // is what gets shown.
                Quest ja = QuestSystem._active.Find(a => a.Id == q.Id);
                if (ja != null) { lista.Add(ja); continue; }
                // The cached object is shared across calls, so its state is reset here each time.
                // Claimed comes from the completed-Id set.
                q.Accepted = false;
                q.Progress = 0;
                q.Claimed = QuestSystem._done.Contains(q.Id);
                lista.Add(q);
            }
            // as missões ativas do tier 9 de hoje que já não estão na lista seguem nela
            for (int i = 0; i < QuestSystem._active.Count; i++)
            {
                Quest a = QuestSystem._active[i];
                // Keeps today's accepted tier-9 quests that the current list lacks, for example
                // ones accepted before the frontier moved and the list was regenerated.
                if (a.Tier == 9 && a.FromToday && !lista.Exists(q => q.Id == a.Id))
                {
                    lista.Add(a);
                }
            }
            return lista;
        }

        private static List<Quest> Gera(int dia, int tier)
        {
            var lista = new List<Quest>();
            if (!PorTier.TryGetValue(tier, out Conteudo setor)) { return lista; }
            // Combines the world UID, day×7919, tier×104729 and a constant, then truncates to int.
            // The same world, day and tier always give the same draws.
            var rng = new System.Random((int)(((ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L)
                                         ^ (dia * 7919L) ^ (tier * 104729L)) ^ 0x4E1E1));
            float mult = ModConfig.QuestRewardMultiplier.Value;
            // Each tier gets its own three indices: tier 9 uses 0–2 and tier 10 uses 3–5.
            int baseIdx = (tier - 9) * 3;

            // caçada comum do setor
            string prefabComum = Escolhe(rng, setor.Comuns);
            if (prefabComum != null)
            {
                Character comum = Criatura(prefabComum);
                // Next(0,6) returns 0..5, so 6 to 11 kills are required.
                int killReq = 6 + rng.Next(0, 6);
                // Scales with health^0.6. For example, health 100 gives about 15.85; with 8 kills,
                // ×1.5 and mult 1 that is 190.19, rounded up to 191 gold.
                int goldReward = Mathf.CeilToInt(
                    Mathf.Pow(Mathf.Max(1f, comum.m_health), 0.6f) * killReq * 1.5f * mult);
                lista.Add(Nova(tier, dia, baseIdx, QuestKind.Kill, prefabComum,
                               Localization.instance.Localize(comum.m_name), killReq, goldReward));
            }

            // entrega: material do tier, ou do tier abaixo mais próximo que tenha algum
            List<(string prefab, int ouro)> entregas = Entregas(tier);
            // Walks down one tier at a time until some tier has materials or tier 9 has been
            // tried.
            for (int t = tier - 1; entregas.Count == 0 && t >= 9; t--) { entregas = Entregas(t); }
            if (entregas.Count > 0)
            {
                (string matPrefab, int valMat) = entregas[rng.Next(entregas.Count)];
                // Between 10 and 20 items, since Next(0,11) returns 0..10.
                int needs = 10 + rng.Next(0, 11);
                // For example, a value of 5 with 12 items needed gives 5×12×1.5 = 90 gold at mult
                // 1.
                int goldReward = Mathf.CeilToInt(valMat * needs * 1.5f * mult);
                string matName = Localization.instance.Localize(
                    ObjectDB.instance.GetItemPrefab(matPrefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
                lista.Add(Nova(tier, dia, baseIdx + 1, QuestKind.Delivery, matPrefab,
                               matName, needs, goldReward));
            }

            string prefabElite = Escolhe(rng, setor.Elites);
            if (prefabElite != null)
            {
                Character elite = Criatura(prefabElite);
                // 1 or 2 kills; the elite reward uses factor 6 instead of the common hunt's 1.5.
                int killReq = 1 + rng.Next(0, 2);
                int goldReward = Mathf.CeilToInt(
                    Mathf.Pow(Mathf.Max(1f, elite.m_health), 0.6f) * killReq * 6f * mult);
                lista.Add(Nova(tier, dia, baseIdx + 2, QuestKind.Kill, prefabElite,
                               Localization.instance.Localize(elite.m_name), killReq, goldReward));
            }

            return lista;
        }

        // a missão sai sempre como do tier 9, o do NPC de Helheim
        private static Quest Nova(int tierConteudo, int dia, int indice, QuestKind tipo,
                                  string alvo, string nome, int n, int ouro)
        {
            // Tier is fixed at 9 whatever the content tier, so the quest belongs to the Helheim
            // NPC. XP is three times the gold, computed as a long.
            return new Quest
            {
                Tier = 9, Day = dia, Index = indice,    // o NPC é o de Helheim
                Kind = tipo, Target = alvo, TargetName = nome,
                Required = n, GoldReward = ouro, XpReward = ouro * 3L,
            };
        }
    }

    // As missões do tier 9 saem da expedição; a caça do tier 9 fica
    // desligada, e a janela e o nome do bioma mostram Helheim
    [HarmonyPatch(typeof(ValheimMMO.Quests.QuestSystem), nameof(ValheimMMO.Quests.QuestSystem.TodayFor))]
    internal static class QuestSystem_TodayFor_HelheimPatch
    {
        /// <summary>
        /// Stores the requested tier in __state, where the Postfix can read it.
        /// </summary>
        private static void Prefix(int tier, out int __state) { __state = tier; }
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Player player, int __state, ref List<Quest> __result)
        {
            // Only tier-9 requests are replaced, and only while quests are enabled and a player is
            // given.
            if (__state != 9 || player == null || !ModConfig.QuestsEnabled.Value) { return; }
            __result = Missoes.Hoje(player);
        }
    }
    [HarmonyPatch(typeof(ValheimMMO.Hunts.HuntSystem), nameof(ValheimMMO.Hunts.HuntSystem.For))]
    internal static class HuntSystem_For_HelheimPatch
    {
        private static bool Prefix(int tier, ref ValheimMMO.Hunts.HuntSystem.Target __result)
        {
            // Returning false skips the original method, so tier 9 gets a null hunt target; other
            // tiers run normally.
            if (tier != 9) { return true; }
            __result = null;
            return false;
        }
    }
    [HarmonyPatch(typeof(ValheimMMO.Quests.QuestNpcUI), nameof(ValheimMMO.Quests.QuestNpcUI.Open))]
    internal static class QuestNpcUI_Open_HelheimPatch
    {
        private static void Postfix(int tier)
        {
            // _win or its Title may not exist yet, so the title is set only when both are present.
            if (tier == 9
                && ValheimMMO.Quests.QuestNpcUI._win?.Title != null)
            {
                ValheimMMO.Quests.QuestNpcUI._win.Title.text = "MISSÕES: EXPEDIÇÃO A HELHEIM";
            }
        }
    }

    [HarmonyPatch(typeof(ValheimMMO.Cities.BiomeTiers), nameof(ValheimMMO.Cities.BiomeTiers.Name))]
    internal static class BiomeTiers_Name_HelheimPatch
    {
        private static void Postfix(int tier, ref string __result)
        {
            // Every expedition tier shares the biome name, whatever the original returned.
            if (tier >= 9 && tier <= 12) { __result = "Helheim"; }
        }
    }

    // as missões cacheadas caem ao carregar o save
    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    internal static class Player_Load_HelheimMissoesPatch
    {
        /// <summary>
        /// A freshly loaded save may carry different active or completed quests, so the cached list
        /// is dropped.
        /// </summary>
        private static void Postfix() { Missoes.LimpaCache(); }
    }
}
