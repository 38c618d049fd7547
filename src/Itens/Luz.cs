/*
 * Adds a purifying lantern and mead as items, a portable brazier as a hammer build piece, a status
 * effect created at runtime, and recipes at the Forja station. Registra clones game prefabs,
 * renames them and ties the mead to the status effect. It registers the items in both ObjectDB and
 * ZNetScene and then calls Receitas and Braseiros. As in Forja, clones are made once and held in
 * static fields, while registration, recipes and the hammer entry are redone on every call.
 * Purificado and LanternaPerto only answer yes or no for a player. The postfixes use priority 100,
 * which follows Forja's 200.
 */
using System;
using HarmonyLib;
using CysaNia.Criaturas;
using UnityEngine;

namespace CysaNia.Itens
{
    /// <summary>
    /// A resposta de profundidade: antes da bota, um jeito de suportar o
    /// intoxicado. Lanterna (luz que limpa de perto) e Hidromel de
    /// Purificação (metade da Corrupção por um tempo).
    /// </summary>
    internal static class Luz
    {
        internal const string Lanterna      = "Helheim_LanternaPurificacao";
        internal const string Hidromel      = "Helheim_HidromelPurificacao";
        internal const string Braseiro      = "Helheim_BraseiroPortatil";
        internal const string NomePurificado = "Helheim_Purificado";
        /// <summary>
        /// In metres. LanternaPerto uses it, and the lantern's description prints it.
        /// </summary>
        internal const float RaioDaLanterna = 10f;

        private static readonly Color Clara = new Color(0.95f, 0.9f, 0.75f);
        /// <summary>
        /// Computed once, then compared with the status effect hashes in SEMan and the
        /// equipped-item hashes in VisEquipment.
        /// </summary>
        private static readonly int HashPurificado = NomePurificado.GetStableHashCode();
        private static readonly int HashLanterna   = Lanterna.GetStableHashCode();

        private static GameObject _lanterna, _hidromel, _braseiro;
        private static SE_Stats _purificado;

        internal static void Registra(ObjectDB db)
        {
            // While the DB has no items yet, everything is skipped, and a later postfix does the
            // work.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;

            // O efeito de purificação — SE criado em runtime.
            if (_purificado == null)
            {
                // Built once with a 600 s (10 min) lifetime and no stat changes. Its effect is
                // only what other code makes of Purificado returning true.
                _purificado = ScriptableObject.CreateInstance<SE_Stats>();
                _purificado.name = NomePurificado;
                _purificado.m_name = "Purificado";
                _purificado.m_tooltip = "Metade da Corrupção ganha.";
                _purificado.m_ttl = 600f;
            }
            if (!db.m_StatusEffects.Contains(_purificado)) db.m_StatusEffects.Add(_purificado);

            if (_lanterna == null)
            {
                GameObject tocha = db.GetItemPrefab("Lantern"); // a lanterna vanilla
                if (tocha != null)
                {
                    _lanterna = UnityEngine.Object.Instantiate(tocha, Criaturas.Criaturas.Raiz);
                    _lanterna.name = Lanterna;
                    ItemDrop.ItemData.SharedData shared = _lanterna.GetComponent<ItemDrop>().m_itemData.m_shared;
                    shared.m_name = "Lanterna de Purificação";
                    shared.m_description =
                        $"Luz que a corrupção teme. Na mão, anula o escuro e diminui 40% da Corrupção de todos a até {RaioDaLanterna:0} m.";
                    // The drop prefab points at the clone itself, so a dropped lantern stays the
                    // purification lantern.
                    _lanterna.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = _lanterna;
                }
            }

            if (_hidromel == null)
            {
                GameObject frost = db.GetItemPrefab("MeadFrostResist"); // o hidromel de resistência ao frio vanilla
                if (frost != null)
                {
                    _hidromel = UnityEngine.Object.Instantiate(frost, Criaturas.Criaturas.Raiz);
                    _hidromel.name = Hidromel;
                    ItemDrop.ItemData d = _hidromel.GetComponent<ItemDrop>().m_itemData;
                    d.m_shared.m_name = "Hidromel de Purificação";
                    d.m_shared.m_description = "Amargo e frio. Por 10 minutos, metade da Corrupção ganha.";
                    // Drinking applies the runtime effect, whose name hash is what Purificado
                    // looks for.
                    d.m_shared.m_consumeStatusEffect = _purificado;
                    // Ícone vanilla tingido de claro; o efeito usa o mesmo.
                    if (d.m_shared.m_icons != null && d.m_shared.m_icons.Length > 0)
                    {
                        d.m_shared.m_icons = new[] { Icone.Tinge(d.m_shared.m_icons[0], Clara, escurece: 0.7f) };
                        // The effect shares the mead's tinted icon, which is set only when the
                        // source has one.
                        _purificado.m_icon = d.m_shared.m_icons[0];
                    }
                    d.m_dropPrefab = _hidromel;
                }
            }

            foreach (GameObject item in new[] { _lanterna, _hidromel })
            {
                if (item == null) continue;
                if (!db.m_items.Contains(item)) db.m_items.Add(item);
                // Keyed by the stable hash of the clone's name, which equals the item constant.
                db.m_itemByHash[item.name.GetStableHashCode()] = item;
                if (ZNetScene.instance != null)
                {
                    if (!ZNetScene.instance.m_prefabs.Contains(item)) ZNetScene.instance.m_prefabs.Add(item);
                    ZNetScene.instance.m_namedPrefabs[item.name.GetStableHashCode()] = item;
                }
            }

            // Receitas needs Forja.Estacao and Braseiros needs ZNetScene. Each returns quietly
            // when its dependency is missing, so later calls fill in what was skipped.
            Receitas(db);
            Braseiros(db);
        }

        // Braseiro portátil: peça independente do Piece Manager — cópia do
        // braseiro de chão vanilla, posta no martelo.
        private static void Braseiros(ObjectDB db)
        {
            ZNetScene cenaZ = ZNetScene.instance;
            if (cenaZ == null) return;
            if (_braseiro == null)
            {
                GameObject fogueira = cenaZ.GetPrefab("piece_brazierfloor01"); // o braseiro de chão vanilla
                if (fogueira != null)
                {
                    _braseiro = UnityEngine.Object.Instantiate(fogueira, Criaturas.Criaturas.Raiz);
                    _braseiro.name = Braseiro;
                    Fireplace f = _braseiro.GetComponent<Fireplace>();
                    GameObject osso = Materiais.Prefab("Helheim_OssoCorrompido");
                    if (f != null && osso != null)
                    {
                        // Queima osso corrompido: até 4 de carga, 5 minutos cada.
                        f.m_fuelItem = osso.GetComponent<ItemDrop>();
                        // Full load is 4 × 300 s = 20 min of burn. A freshly built brazier starts
                        // with 2, giving 10 min.
                        f.m_maxFuel = 4f;
                        f.m_secPerFuel = 300f;
                        f.m_startFuel = 2f;
                    }
                    Piece peca = _braseiro.GetComponent<Piece>();
                    if (peca != null)
                    {
                        peca.m_name = "Braseiro Portátil";
                        peca.m_description = "Queima Osso Corrompido. Perto do fogo, a Corrupção desce.";
                        // With no station set, the piece can be placed away from any workbench.
                        peca.m_craftingStation = null; // nasce solto: sem bancada por perto
                        System.Collections.Generic.List<Piece.Requirement> reqs =
                            new System.Collections.Generic.List<Piece.Requirement>();
                        foreach (Piece.Requirement r in new[] {
                            Req("Helheim_FerroSepulcral", 2), Req("Helheim_OssoCorrompido", 4)
                        })
                            if (r != null) reqs.Add(r);
                        peca.m_resources = reqs.ToArray();
                    }
                    Criaturas.Criaturas.Corrompe(_braseiro, Clara, 0f, 0.8f, false, false);
                }
            }
            if (_braseiro == null) return;
            if (!cenaZ.m_prefabs.Contains(_braseiro)) cenaZ.m_prefabs.Add(_braseiro);
            cenaZ.m_namedPrefabs[Braseiro.GetStableHashCode()] = _braseiro;
            // No martelo.
            PieceTable martelo = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
            // The Contains test keeps repeated calls from listing the brazier twice.
            if (martelo != null && !martelo.m_pieces.Contains(_braseiro)) martelo.m_pieces.Add(_braseiro);
        }

        /// <summary>Jogador com o hidromel ativo: metade da Corrupção ganha por um tempo.</summary>
        internal static bool Purificado(Player p) =>
            p != null && p.GetSEMan().HaveStatusEffect(HashPurificado);

        /// <summary>
        /// Alguém a até 10 m segurando a Lanterna de Purificação: ela corta a
        /// Corrupção ganha de todos por perto. Varre os jogadores, não os
        /// inventários.
        /// </summary>
        internal static bool LanternaPerto(Player p)
        {
            if (p == null) return false;
            // The list includes p itself, at distance 0, so the holder also counts as near.
            foreach (Player outro in Player.GetAllPlayers())
            {
                if (outro == null) continue;
                // Only distances strictly over 10 m are skipped, so exactly 10 m still counts.
                if (Vector3.Distance(outro.transform.position, p.transform.position) > RaioDaLanterna) continue;
                VisEquipment vis = outro.GetComponent<VisEquipment>();
                // Either hand's equipped-item hash is compared with the clone's name hash, so this
                // depends on the lantern prefab keeping the Lanterna name.
                if (vis != null && (vis.m_currentLeftItemHash == HashLanterna
                                 || vis.m_currentRightItemHash == HashLanterna)) return true;
            }
            return false;
        }

        // ---------------------------------------------------------------------------
        // Bancada
        // ---------------------------------------------------------------------------

        private static Piece.Requirement Req(string material, int qtd)
        {
            GameObject prefab = Materiais.Prefab(material);
            if (prefab == null) return null;
            // Returns null when the material prefab is missing. Dismantling returns the materials
            // because m_recover is set.
            return new Piece.Requirement { m_resItem = prefab.GetComponent<ItemDrop>(), m_amount = qtd, m_recover = true };
        }

        private static void Receitas(ObjectDB db)
        {
            CraftingStation bancada = Forja.Estacao;
            // Without the forge station, no recipe is added this call.
            if (bancada == null) return;

            // Each tuple holds the item, the amount made per craft (1 lantern or 3 meads) and the
            // costs.
            foreach ((GameObject item, int qtd, Piece.Requirement[] reqs) in new[]
            {
                (_lanterna, 1, new[] { Req("Helheim_FerroSepulcral", 4), Req("Helheim_OssoCorrompido", 6),
                                       Req("Helheim_EssenciaSombria", 2) }),
                (_hidromel, 3, new[] { Req("Helheim_OssoCorrompido", 3), Req("Helheim_EssenciaSombria", 1) })
            })
            {
                if (item == null) continue;
                string nome = "Recipe_" + item.name;
                // Drops any earlier recipe of the same name, so repeated registration never
                // duplicates it.
                db.m_recipes.RemoveAll(r => r != null && r.name == nome);

                var lista = new System.Collections.Generic.List<Piece.Requirement>();
                foreach (Piece.Requirement r in reqs) if (r != null) lista.Add(r);
                Recipe receita = ScriptableObject.CreateInstance<Recipe>();
                receita.name = nome;
                receita.m_item = item.GetComponent<ItemDrop>();
                receita.m_amount = qtd;
                receita.m_enabled = true;
                receita.m_craftingStation = bancada;
                receita.m_minStationLevel = 1;
                receita.m_resources = lista.ToArray();
                db.m_recipes.Add(receita);
            }
        }
    }

    // Luz cria o item no ObjectDB (prioridade 100) — o inventário vive no DB e puxa
    // o prefab pelo registro do ZNetScene, escrito antes por Forja (200).
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_LuzPatch
    {
        [HarmonyPriority(100)]
        private static void Postfix() => Luz.Registra(ObjectDB.instance);
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_LuzPatch
    {
        [HarmonyPriority(100)]
        private static void Postfix(ObjectDB __instance) => Luz.Registra(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDB_CopyOtherDB_LuzPatch
    {
        [HarmonyPriority(100)]
        private static void Postfix(ObjectDB __instance) => Luz.Registra(__instance);
    }

    /// <summary>
    /// Definição de um material consumível: copia o prefab vanilla (que traz a
    /// matéria e o drop funcionando) e troca só nome, ícone e tom corrompido.
    /// Assim um material novo saído do vanilla não nasce invisível.
    /// </summary>
    internal sealed class DefMaterial
    {
        /// <summary>
        /// Prefab and Base are names, Pilha is the stack size and Peso the weight.
        /// </summary>
        public string Prefab, Base, Nome, Descricao;
        public int Pilha = 50;
        public float Peso = 0.5f;
        /// <summary>
        /// Default tint equals the Osso colour used by Forja.
        /// </summary>
        public Color Cor = new Color(0.85f, 0.8f, 0.7f);
    }
}
