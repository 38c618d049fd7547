/*
 * Builds three new world prefabs by cloning game prefabs found in ZNetScene: a crafting station, a
 * smelter and a mineable rock. Each clone is renamed, retinted through Criaturas.Corrompe and
 * registered in the scene's prefab list and hash lookup. Registra keeps each clone in a static
 * field and creates it only while that field is null, so the postfixes on ZNetScene.Awake,
 * ObjectDB.Awake and ObjectDB.CopyOtherDB can all call it many times, while the final registration
 * loop runs on every call. Each postfix also calls Equipamento.Registra, and Estacao gives recipe
 * code such as Luz.Receitas the forge's CraftingStation.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CysaNia.Criaturas;
using UnityEngine;

namespace CysaNia.Itens
{
    /// <summary>
    /// A câmara de Helheim: forja, fornalha e veio. Cópias de estações
    /// vanilla (blackforge, blastfurnace, rock4_copper) com nomes, conversão
    /// e tons corrompidos — sem Piece Manager: estação nova exige prefab-
    /// clone, mais correto que plugar numa menu existente.
    /// </summary>
    internal static class Forja
    {
        /// <summary>
        /// The stable hash of each prefab name is its key in m_namedPrefabs, so renaming a constant
        /// changes the identity the scene resolves.
        /// </summary>
        internal const string PrefabForja    = "Helheim_Forja";
        internal const string PrefabFornalha = "Helheim_Fornalha";
        internal const string PrefabVeio     = "Helheim_VeioSepulcral";
        internal const string NomeDaForja    = "Forja de Helheim";

        /// <summary>
        /// Clones persist between calls, which is what keeps Registra from instantiating
        /// duplicates.
        /// </summary>
        private static GameObject _forja, _fornalha, _veio;

        /// <summary>A estação Helheim para receitas de Helheim (null antes do Awake).</summary>
        internal static CraftingStation Estacao =>
            _forja != null ? _forja.GetComponent<CraftingStation>() : null;

        /// <summary>
        /// Returns null, after a warning, when the source prefab is absent, and every caller tests
        /// for that null.
        /// </summary>
        private static GameObject Copia(ZNetScene cena, string fonte, string nome)
        {
            GameObject original = cena.GetPrefab(fonte);
            if (original == null)
            {
                Plugin.Log.LogWarning($"[Forja] base '{fonte}' nao existe; {nome} nao criado.");
                return null;
            }
            // The clone is parented under Criaturas.Criaturas.Raiz rather than left loose in the
            // scene.
            GameObject copia = UnityEngine.Object.Instantiate(original, Criaturas.Criaturas.Raiz);
            copia.name = nome;
            Criaturas.Criaturas.Corrompe(copia, Osso, 0f, 0.8f, false, false);
            return copia;
        }

        internal static void Registra(ZNetScene cena)
        {
            GameObject minerio     = Materiais.Prefab("Helheim_MinerioSepulcral");
            GameObject ferro       = Materiais.Prefab("Helheim_FerroSepulcral");
            GameObject osso        = Materiais.Prefab("Helheim_OssoCorrompido");

            // FORJA: só nome e acesso.
            if (_forja == null && (_forja = Copia(cena, "blackforge", PrefabForja)) != null)
            {
                CraftingStation cs = _forja.GetComponent<CraftingStation>();
                cs.m_name = NomeDaForja;
                cs.m_craftRequireRoof = false;     // relento vale
                cs.m_craftRequireFire = false;     // brasa basta
                Piece peca = _forja.GetComponent<Piece>();
                if (peca != null) peca.m_name = NomeDaForja;
            }

            // FORNALHA: minério sepulcral vira ferro sepulcral, queimando osso corrompido.
            if (_fornalha == null && minerio != null && ferro != null && osso != null
                && (_fornalha = Copia(cena, "blastfurnace", PrefabFornalha)) != null)
            {
                Smelter forno = _fornalha.GetComponent<Smelter>();
                forno.m_name = "Fornalha de Helheim";
                forno.m_fuelItem = osso.GetComponent<ItemDrop>();
                // Replaces the cloned conversion list wholesale, so this furnace smelts only the
                // sepulchral ore, and nothing the blast furnace converted.
                forno.m_conversion = new List<Smelter.ItemConversion>
                {
                    new Smelter.ItemConversion { m_from = minerio.GetComponent<ItemDrop>(),
                                                 m_to = ferro.GetComponent<ItemDrop>() }
                };
                Piece peca = _fornalha.GetComponent<Piece>();
                if (peca != null) peca.m_name = "Fornalha de Helheim";
            }

            // VEIO: solta o minério sepulcral.
            if (_veio == null && minerio != null && (_veio = Copia(cena, "rock4_copper", PrefabVeio)) != null)
            {
                MineRock5 rocha = _veio.GetComponent<MineRock5>();
                if (rocha != null)
                {
                    rocha.m_name = "Veio Sepulcral";
                    // One to two drops per roll, each a stack of 1 to 2, so a roll yields between
                    // 1 and 4 ore.
                    rocha.m_dropItems = new DropTable
                    {
                        m_drops = new List<DropTable.DropData>
                        {
                            new DropTable.DropData { m_item = minerio, m_stackMin = 1, m_stackMax = 2, m_weight = 1f }
                        },
                        m_dropMin = 1, m_dropMax = 2, m_dropChance = 1f, m_oneOfEach = false
                    };
                }
            }

            // Runs on every call, not only after creation. The Contains check stops the list
            // growing, and the dictionary write simply overwrites.
            foreach (GameObject prefab in new[] { _forja, _fornalha, _veio })
            {
                if (prefab == null) continue;
                if (!cena.m_prefabs.Contains(prefab)) cena.m_prefabs.Add(prefab);
                cena.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }

        private static readonly Color Osso = new Color(0.85f, 0.8f, 0.7f);
    }

    // ZNetScene levanta os prefabs; ObjectDB registra os equipamentos.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_HelheimForjaPatch
    {
        /// <summary>
        /// Harmony runs higher priorities first, so this 200 precedes Luz's 100 and Forja.Estacao
        /// exists when Luz builds its recipes.
        /// </summary>
        [HarmonyPriority(200)]
        private static void Postfix(ZNetScene __instance)
        {
            Forja.Registra(__instance);
            Equipamento.Registra(ObjectDB.instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_HelheimForjaPatch
    {
        [HarmonyPriority(200)]
        private static void Postfix(ObjectDB __instance)
        {
            // ObjectDB can wake before any ZNetScene exists. In that case only the equipment is
            // registered and the prefabs wait for the scene's own postfix.
            if (ZNetScene.instance != null) Forja.Registra(ZNetScene.instance);
            Equipamento.Registra(__instance);
        }
    }

    // CopyOtherDB refaz o DB: registra de novo.
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDB_CopyOtherDB_HelheimForjaPatch
    {
        [HarmonyPriority(200)]
        private static void Postfix(ObjectDB __instance)
        {
            if (ZNetScene.instance != null) Forja.Registra(ZNetScene.instance);
            Equipamento.Registra(__instance);
        }
    }
}
