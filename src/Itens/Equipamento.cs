/*
 * Builds the player's Helheim gear from static tables and registers it with the game. MontaDefs
 * crosses every line in Linhas with every piece in Molde to make the DefEquip entries. The static
 * constructor indexes those entries by prefab name, which is how Def and TemDreno recognise the
 * items. Registra needs a loaded ObjectDB and calls Cria for each entry: Cria clones the base
 * item, or a matching model whose numbers are swapped back to the base's, scales damage or armor
 * by DoTier, tints icons and effects in the line's colour, and caches the clone in _prefabs.
 * Registra then adds each clone to the ObjectDB and ZNetScene and, when the forge station exists,
 * rebuilds its recipe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CysaNia.Itens
{
    /// <summary>
    /// Itens do jogador de Helheim: quatro linhas (tiers 9 a 12) de armas, armaduras e capas,
    /// forjadas na Forja de Helheim. Os números são os da peça-base, multiplicados pelo tier;
    /// a aparência pode vir de outro item do jogo (o modelo), tingido na cor da linha.
    /// </summary>
    internal static class Equipamento
    {
        // linhas: cor das veias, brasa, material da receita, descrições e modelos por peça.
        internal static readonly Linha[] Linhas =
        {
            new Linha { Tier = 9, Id = "Sepulcral", Sufixo = "Sepulcral",
                Veias = new Color(0.85f, 0.8f, 0.7f), Brasa = new Color(0.15f, 0.020f, 0.30f, 1f),
                Material = "Helheim_OssoCorrompido",
                Arma = "Forjada no Ermos de Ossos com ferro que cresceu dentro de gigantes mortos.",
                Pesada = "Feita no Ermos de Ossos com ferro que cresceu dentro de gigantes mortos.",
                Leve = "Couro de besta do Ermos curtido em cinza: leve, para quem não para quieto.",
                Mago = "Tecida com fios de Essência Sombria: guarda o eitr como os ossos guardam o frio." },
            new Linha { Tier = 10, Id = "DaNinhada", Sufixo = "da Ninhada",
                Veias = new Color(0.6f, 0.4f, 0.85f), Brasa = new Color(0.32f, 0.050f, 0.60f, 1f),
                Material = "Helheim_QuitinaNegra",
                Arma = "Ferro Sepulcral revestido de quitina da ninhada: o fio não cega, a casca não racha.",
                Pesada = "Placas de quitina da Mata sobre ferro Sepulcral. Os Soldados da Ninhada usavam a mesma casca.",
                Leve = "Quitina fina, presa em couro. Silenciosa como os Tecelões entre as árvores.",
                Mago = "Tecida com a seda dos Tecelões: o eitr corre por ela como a ninhada pelos túneis.",
                Modelos = new Dictionary<string, string>
                {
                    { "Espada", "SwordMistwalker" },
                    { "Machado", "AxeJotunBane" },
                    { "Maca", "MaceNeedle" },
                    { "Lanca", "SpearCarapace" },
                    { "Faca", "KnifeChitin" }, { "Adagas", "AdagasCruzadas_KnifeChitin_Dual" },
                    { "Atgeir", "AtgeirHimminAfl" },
                    { "Montante", "THSwordKrom" },
                    { "Marreta", "SledgeDemolisher" },
                    { "Arco", "BowSpineSnap" }, { "Besta", "CrossbowArbalest" },
                    { "Cajado", "StaffGreenRoots" },
                    { "Escudo", "ShieldCarapace" }, { "Elmo", "HelmetCarapace" },
                    { "Peitoral", "ArmorCarapaceChest" }, { "Grevas", "ArmorCarapaceLegs" },
                    { "Capa", "CapeLox" },
                    { "Capuz", "HelmetRoot" }, { "Gibao", "ArmorRootChest" }, { "Calcas", "ArmorRootLegs" },
                    { "Capelo", "HelmetMage" }, { "Tunica", "ArmorMageChest" }, { "Perneiras", "ArmorMageLegs" },
                    { "Mortalha", "CapeLinen" } } },
            new Linha { Tier = 11, Id = "DeBrasaNegra", Sufixo = "de Brasa Negra",
                Veias = new Color(1f, 0.5f, 0.15f), Brasa = new Color(0.55f, 0.18f, 0.02f, 1f),
                Material = "Helheim_OssoCalcinado",
                Arma = "Temperada no fundo das Minas, onde o metal derrete sozinho. A lâmina ainda brilha por dentro.",
                Pesada = "Couraça dos mineiros que cavaram fundo demais, refeita em ferro e osso calcinado.",
                Leve = "Couro curtido na fuligem das Minas: não pega fogo, não pesa.",
                Mago = "Bordada com fios de metal derretido. Quente ao toque, como a magia de quem a usa.",
                Modelos = new Dictionary<string, string>
                {
                    { "Espada", "SwordDyrnwyn" },
                    { "Machado", "AxeBlackMetal" },
                    { "Maca", "MaceEldner" },
                    { "Lanca", "SpearSplitner" },
                    { "Faca", "KnifeBlackMetal" }, { "Adagas", "AdagasCruzadas_KnifeBlackMetal_Dual" },
                    { "Atgeir", "AtgeirBlackmetal" },
                    { "Montante", "THSwordSlayer" },
                    { "Marreta", "SledgeIron" },
                    { "Arco", "BowAshlands" }, { "Besta", "CrossbowRipper" },
                    { "Cajado", "StaffClusterbomb" },
                    { "Escudo", "ShieldFlametal" }, { "Elmo", "HelmetFlametal" },
                    { "Peitoral", "ArmorFlametalChest" }, { "Grevas", "ArmorFlametalLegs" }, { "Capa", "CapeAsh" },
                    { "Capuz", "HelmetAshlandsMediumHood" }, { "Gibao", "ArmorAshlandsMediumChest" },
                    { "Calcas", "ArmorAshlandsMediumlegs" }, { "Mortalha", "CapeAsksvin" },
                    { "Capelo", "HelmetMage_Ashlands" }, { "Tunica", "ArmorMageChest_Ashlands" },
                    { "Perneiras", "ArmorMageLegs_Ashlands" } } },
            new Linha { Tier = 12, Id = "DeHel", Sufixo = "de Hel",
                Veias = new Color(1f, 0.1f, 0.08f), Brasa = new Color(0.6f, 0.02f, 0.02f, 1f),
                Material = "Helheim_SangueNegro",
                Arma = "Forjada no Coração de Helheim e banhada no sangue que não coagula. Hel reconhece quem a carrega.",
                Pesada = "A armadura dos guardiões do Trono. Pesa como a culpa dos Condenados.",
                Leve = "Couro negro do Coração: quem o veste passa entre os mortos sem acordá-los.",
                Mago = "O manto das servas de Hel. O eitr corre nele como sangue.",
                Modelos = new Dictionary<string, string>
                {
                    { "Espada", "SwordNiedhoggBlood" }, { "Machado", "AxeIron" },
                    { "Maca", "MaceEldnerBlood" },
                    { "Lanca", "SpearSplitner_Blood" },
                    { "Faca", "KnifeSilver" }, { "Adagas", "AdagasCruzadas_KnifeSilver_Dual" }, { "Atgeir", "AtgeirIron" },
                    { "Montante", "THSwordSlayerBlood" },
                    { "Marreta", "SledgeStagbreaker" },
                    { "Arco", "BowAshlandsBlood" }, { "Besta", "CrossbowRipperBlood" },
                    { "Cajado", "StaffThunderBlood" },
                    { "Escudo", "ShieldBoneTower" },
                    { "Elmo", "HelmetPadded" }, { "Peitoral", "ArmorPaddedCuirass" }, { "Grevas", "ArmorPaddedGreaves" },
                    { "Capuz", "HelmetBerserkerUndead" },
                    { "Gibao", "ArmorBerserkerUndeadChest" }, { "Calcas", "ArmorBerserkerUndeadLegs" },
                    { "Capa", "CapeWolf" },
                    { "Capelo", "HelmetOdin" }, { "Mortalha", "CapeOdin" } } }
        };

        // molde das peças: chave, nome, item-base, tipo de receita e conjunto.
        private static readonly (string Chave, string Nome, string Base, TipoReceita Tipo, Conjunto Conjunto)[] Molde =
        {
            ("Espada", "Espada", "SwordGold", TipoReceita.Arma1M, Conjunto.Nenhum),
            ("Machado", "Machado", "AxeGold", TipoReceita.Arma1M, Conjunto.Nenhum),
            ("Maca", "Maça", "MaceGold", TipoReceita.Arma1M, Conjunto.Nenhum),
            ("Lanca", "Lança", "SpearGold", TipoReceita.Arma1M, Conjunto.Nenhum),
            ("Faca", "Faca", "KnifeGold", TipoReceita.Arma1M, Conjunto.Nenhum),
            ("Adagas", "Adagas Cruzadas", Adagas.BaseNordica, TipoReceita.Arma2M, Conjunto.Nenhum),
            ("Atgeir", "Atgeir", "AtgeirGold", TipoReceita.Arma2M, Conjunto.Nenhum),
            ("Montante", "Montante", "THSwordGold", TipoReceita.Arma2M, Conjunto.Nenhum),
            ("Marreta", "Marreta", "SledgeGold", TipoReceita.Arma2M, Conjunto.Nenhum),
            ("Arco", "Arco", "BowGold", TipoReceita.Distancia, Conjunto.Nenhum),
            ("Besta", "Besta", "CrossbowGold", TipoReceita.Distancia, Conjunto.Nenhum),
            ("Cajado", "Cajado", "StaffFireball", TipoReceita.Cajado, Conjunto.Nenhum),
            ("Escudo", "Escudo", "ShieldGold", TipoReceita.Escudo, Conjunto.Nenhum),
            ("Elmo", "Elmo", "HelmetDNHeavy", TipoReceita.Armadura, Conjunto.Pesado),
            ("Peitoral", "Peitoral", "ArmorDeepNorthHeavyChest", TipoReceita.Armadura, Conjunto.Pesado),
            ("Grevas", "Grevas", "ArmorDeepNorthHeavylegs", TipoReceita.Armadura, Conjunto.Pesado),
            ("Capa", "Capa", "CapeDeepNorth", TipoReceita.Capa, Conjunto.Pesado),
            ("Capuz", "Capuz", "HelmetDNMediumHood", TipoReceita.ArmaduraLeve, Conjunto.Agil),
            ("Gibao", "Gibão", "ArmorDeepNorthMediumChest", TipoReceita.ArmaduraLeve, Conjunto.Agil),
            ("Calcas", "Calças", "ArmorDeepNorthMediumlegs", TipoReceita.ArmaduraLeve, Conjunto.Agil),
            ("Manto", "Manto de Penas", "CapeFeather", TipoReceita.Capa, Conjunto.Agil),
            ("Capelo", "Capelo", "HelmetDNMage", TipoReceita.ArmaduraMago, Conjunto.Mago),
            ("Tunica", "Túnica", "ArmorDeepNorthMageChest", TipoReceita.ArmaduraMago, Conjunto.Mago),
            ("Perneiras", "Perneiras", "ArmorDeepNorthMagelegs", TipoReceita.ArmaduraMago, Conjunto.Mago),
            ("Mortalha", "Mortalha", "CapeDeepNorthMage", TipoReceita.Capa, Conjunto.Mago)
        };

        // A sepulcral: prefab e nome de cada peça.
        private static readonly Dictionary<string, (string Prefab, string Nome)> Sepulcral = new()
        {
            { "Espada", ("Helheim_EspadaSepulcral", "Espada Sepulcral") }, { "Machado", ("Helheim_MachadoSepulcral", "Machado Sepulcral") }, { "Maca", ("Helheim_MacaSepulcral", "Maça Sepulcral") }, { "Lanca", ("Helheim_LancaSepulcral", "Lança Sepulcral") }, { "Faca", ("Helheim_FacaSepulcral", "Faca Sepulcral") }, { "Adagas", ("Helheim_AdagasSepulcrais", "Adagas Cruzadas Sepulcrais") },
            { "Atgeir", ("Helheim_AtgeirSepulcral", "Atgeir Sepulcral") }, { "Montante", ("Helheim_MontanteSepulcral", "Montante Sepulcral") }, { "Marreta", ("Helheim_MarretaSepulcral", "Marreta Sepulcral") }, { "Arco", ("Helheim_ArcoSepulcral", "Arco Sepulcral") }, { "Besta", ("Helheim_BestaSepulcral", "Besta Sepulcral") }, { "Cajado", ("Helheim_CajadoSepulcral", "Cajado Sepulcral") },
            { "Escudo", ("Helheim_EscudoSepulcral", "Escudo Sepulcral") }, { "Elmo", ("Helheim_ElmoSepulcral", "Elmo Sepulcral") }, { "Peitoral", ("Helheim_PeitoralSepulcral", "Peitoral Sepulcral") }, { "Grevas", ("Helheim_GrevasSepulcrais", "Grevas Sepulcrais") }, { "Capa", ("Helheim_CapaSepulcral", "Capa Sepulcral") },
            { "Capuz", ("Helheim_CapuzSepulcral", "Capuz Sepulcral") }, { "Gibao", ("Helheim_GibaoSepulcral", "Gibão Sepulcral") }, { "Calcas", ("Helheim_CalcasSepulcrais", "Calças Sepulcrais") }, { "Manto", ("Helheim_MantoSepulcral", "Manto de Penas Sepulcral") },
            { "Capelo", ("Helheim_CapeloSepulcral", "Capelo Sepulcral") }, { "Tunica", ("Helheim_TunicaSepulcral", "Túnica Sepulcral") }, { "Perneiras", ("Helheim_PerneirasSepulcrais", "Perneiras Sepulcrais") }, { "Mortalha", ("Helheim_MortalhaSepulcral", "Mortalha Sepulcral") }
        };

        /// <summary>
        /// Field initializers run in textual order, so Linhas, Molde and Sepulcral above are
        /// already filled when MontaDefs runs here. The result has one entry per line per template
        /// piece: 4 × 25 = 100 entries.
        /// </summary>
        internal static readonly DefEquip[] Defs = MontaDefs();

        /// <summary>Uma DefEquip por peça do molde em cada linha.</summary>
        private static DefEquip[] MontaDefs()
        {
            // The outer loop is over lines and the inner one over pieces, so the array is grouped
            // by tier: all tier-9 pieces first, then tier 10, and so on.
            var lista = new List<DefEquip>();
            foreach (Linha linha in Linhas)
                foreach ((string chave, string nomeDaPeca, string itemBase, TipoReceita tipo, Conjunto conjunto) in Molde)
                {
                    // For tier 9 the prefab name comes from the Sepulcral table. For higher tiers
                    // it is built from the piece key and the line Id, e.g. "Espada" at tier 10
                    // gives "Helheim_EspadaDaNinhada".
                    string prefab = PrefabDe(chave, linha.Tier);
                    // Tier 9 takes its hand-written name because Portuguese plural and gender
                    // forms (e.g. "Grevas Sepulcrais") do not follow a simple suffix. Other tiers
                    // append the line suffix, e.g. "Maça" + " " + "de Hel".
                    string nome = linha.Tier == 9 ? Sepulcral[chave].Nome : nomeDaPeca + " " + linha.Sufixo;
                    // A piece missing from the line's Modelos table, such as "Manto" in every line
                    // shown, gets a null Modelo. Cria then clones the plain base item.
                    lista.Add(new DefEquip(prefab, itemBase, nome, tipo, conjunto, linha.Tier)
                    { Chave = chave, Modelo = linha.Modelos.TryGetValue(chave, out var m) ? m : null });
                }
            return lista.ToArray();
        }

        /// <summary>
        /// A linear search over the four lines, used by PrefabDe and for tier lookups.
        /// </summary>
        internal static Linha LinhaDo(int tier)
        {
            foreach (Linha l in Linhas) if (l.Tier == tier) return l;
            // An unknown tier falls back to the first line (tier 9) rather than failing, so
            // callers always get a line back.
            return Linhas[0];
        }

        /// <summary>
        /// O nome do prefab: a sepulcral tem o seu; as outras linhas são Helheim_ + chave + Id da linha.
        /// </summary>
        internal static string PrefabDe(string chave, int tier)
        {
            // The tier-9 branch indexes Sepulcral directly, so a key that is not in the template
            // throws a KeyNotFoundException.
            return tier == 9 ? Sepulcral[chave].Prefab
                : "Helheim_" + chave + LinhaDo(tier).Id;
        }

        /// <summary>
        /// O catálogo das outras linhas a partir do da sepulcral (prefab=tier:valor, separados por
        /// vírgula): cada tier acima do 9 vale 1,3× o anterior, arredondado ao milhar.
        /// </summary>
        internal static string CatalogoDosTiers(string catalogoSepulcral)
        {
            // Maps each tier-9 prefab name to its value, parsed from entries shaped like
            // name=tier:value. The tier between '=' and ':' is read past and ignored.
            var valores = new Dictionary<string, int>();
            // An empty catalog splits into one empty entry. That entry fails the checks below, so
            // the result is an empty string.
            foreach (string entrada in catalogoSepulcral.Split(','))
            {
                int igual = entrada.IndexOf('=');
                int doisPontos = entrada.IndexOf(':');
                // An entry is kept only when '=' is not the first character, ':' comes after it,
                // and the text after ':' parses as an integer. Anything else is skipped silently.
                // A repeated name keeps its last value.
                if (igual > 0 && doisPontos > igual && int.TryParse(entrada.Substring(doisPontos + 1), out int valor))
                    valores[entrada.Substring(0, igual)] = valor;
            }
            var sb = new StringBuilder();
            foreach (Linha linha in Linhas)
            {
                // Tier 9 is the input itself, so only tiers 10 to 12 are written out.
                if (linha.Tier == 9) continue;
                foreach (var peca in Molde)
                {
                    // A piece whose tier-9 prefab is not in the catalog gets no entry in any
                    // higher tier.
                    if (!valores.TryGetValue(Sepulcral[peca.Chave].Prefab, out int base9)) continue;
                    // Compounds 1.3 per tier step and rounds to the nearest thousand. Example for
                    // base 10000: tier 10 gives 13 → 13000; tier 11 gives 16.9 → 17000; tier 12
                    // gives 21.97 → 22000.
                    int valor = Mathf.RoundToInt(base9 * Mathf.Pow(1.3f, linha.Tier - 9) / 1000f) * 1000;
                    // Each entry is written with a leading comma in the same name=tier:value form.
                    // The result can therefore be appended straight onto the tier-9 catalog
                    // string.
                    sb.Append(',').Append(PrefabDe(peca.Chave, linha.Tier)).Append('=').Append(linha.Tier).Append(':').Append(valor);
                }
            }
            // Entries come out grouped by tier, then in template order.
            return sb.ToString();
        }

        /// <summary>Os dados do prefab; null se não é um dos nossos equipamentos.</summary>
        internal static DefEquip Def(string? prefab)
        {
            // Returns null both for a null name and for any name not built by MontaDefs.
            return prefab != null && _porNome.TryGetValue(prefab, out DefEquip? d) ? d : null;
        }

        /// <summary>
        /// Maps each prefab name to its DefEquip. It is filled once in the static constructor and
        /// only read afterwards.
        /// </summary>
        private static readonly Dictionary<string, DefEquip> _porNome = new();
        /// <summary>
        /// Maps each prefab name to the clone Cria built for it. This cache lets Cria return the
        /// same object when Registra runs again.
        /// </summary>
        private static readonly Dictionary<string, GameObject> _prefabs = new();

        /// <summary>
        /// The static constructor body runs after every field initializer, including Defs and the
        /// empty _porNome. So the name index can be filled here but not from a field initializer
        /// placed above _porNome.
        /// </summary>
        static Equipamento()
        {
            foreach (DefEquip d in Defs) _porNome[d.Prefab] = d;
        }

        /// <summary>O prefab já criado com esse nome, ou null.</summary>
        internal static GameObject Prefab(string nome) => _prefabs.TryGetValue(nome, out GameObject g) ? g : null;

        /// <summary>
        /// Multiplicador de dano e armadura para cada tier acima do 9.
        /// </summary>
        internal static float DoTier(int tier) => Mathf.Pow(Cfg.EquipPorTier.Value, tier - 9);

        // Custo de receita por tipo de item: (Ferro sepulcral, material da linha, Essência Sombria),
        // e o mesmo por nível.
        private static (int Ferro, int Mat, int Sombria, int FerroNivel, int MatNivel, int SombriaNivel) Custo(TipoReceita t) => t switch
        {
            TipoReceita.Arma2M => (18, 14, 3, 9, 7, 1),
            TipoReceita.Distancia => (8, 16, 2, 4, 8, 1),
            TipoReceita.Cajado => (6, 12, 5, 3, 6, 2),
            TipoReceita.Escudo => (16, 10, 2, 8, 5, 1),
            TipoReceita.Armadura => (15, 12, 3, 8, 6, 1),
            TipoReceita.ArmaduraLeve => (10, 14, 3, 5, 7, 1),
            TipoReceita.ArmaduraMago => (5, 10, 6, 3, 5, 3),
            TipoReceita.Capa => (0, 20, 4, 0, 10, 2),
            _ => (12, 10, 2, 6, 5, 1),
        };

        /// <summary>
        /// O prefab do modelo ou null: null sem modelo, igual à base, com um nome que o jogo
        /// não tem, ou de tipo/animação diferente da base.
        /// </summary>
        private static GameObject? ModeloValido(ObjectDB db, DefEquip d, GameObject fonte)
        {
            // No model, or a model equal to the base, means the base's own look is kept. Callers
            // then clone the base.
            if (string.IsNullOrEmpty(d.Modelo) || d.Modelo == d.Base) return null;
            GameObject modelo = db.GetItemPrefab(d.Modelo);
            ItemDrop.ItemData.SharedData alvo = fonte.GetComponent<ItemDrop>().m_itemData.m_shared;
            // A model name the ObjectDB does not know, or a prefab without an ItemDrop, ends with
            // shm null. That case is logged below and falls back to the base.
            ItemDrop.ItemData.SharedData? shm = modelo != null ? modelo.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            if (shm == null)
            {
                Plugin.Log.LogWarning($"[Equip] modelo '{d.Modelo}' nao existe; {d.Prefab} fica com o de '{d.Base}'.");
                return null;
            }
            // The model must share the base's item type and animation state. Otherwise the swapped
            // mesh would be equipped and animated as a different kind of item than its numbers
            // describe.
            if (alvo.m_itemType != shm.m_itemType || alvo.m_animationState != shm.m_animationState)
            {
                Plugin.Log.LogWarning($"[Equip] modelo '{d.Modelo}' ({shm.m_itemType}/{shm.m_animationState}) nao combina com '{d.Base}' ({alvo.m_itemType}/{alvo.m_animationState}); {d.Prefab} fica com o da base.");
                return null;
            }
            return modelo;
        }

        /// <summary>
        /// Os campos do SharedData que ficam do modelo: a aparência.
        /// </summary>
        private static readonly string[] CamposDoModelo = { "m_icons", "m_armorMaterial", "m_helmetHideHair", "m_helmetHideBeard", "m_variants", "m_attachOverride" };

        /// <summary>
        /// Os números da peça-base, tirados de uma cópia dela, com os campos de aparência
        /// copiados do modelo; o próprio modelo não é tocado.
        /// </summary>
        private static ItemDrop.ItemData.SharedData NumerosDaBase(GameObject fonte, ItemDrop.ItemData.SharedData doModelo)
        {
            // The data is taken from a throwaway instance of the base, not from fonte itself.
            // Writing the model's fields into it below therefore leaves the base prefab's own data
            // untouched.
            GameObject temp = UnityEngine.Object.Instantiate(fonte, Criaturas.Criaturas.Raiz);
            ItemDrop.ItemData.SharedData shared = temp.GetComponent<ItemDrop>().m_itemData.m_shared;
            // The temporary object is destroyed at once. The SharedData reference kept above stays
            // usable and becomes the clone's data.
            UnityEngine.Object.DestroyImmediate(temp);
            // Only the appearance fields in CamposDoModelo are carried over. Stats, item type and
            // everything else stay as the base has them.
            foreach (string campo in CamposDoModelo)
            {
                FieldInfo f = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), campo);
                // The fields are copied by reference, so arrays such as m_icons are still the
                // model's own. The icons are replaced with a new array in Cria for exactly this
                // reason, so the model's icon array is never written to.
                if (f != null) f.SetValue(shared, f.GetValue(doModelo));
            }
            return shared;
        }

        /// <summary>
        /// O item em si: a base (ou o modelo) com a cor da linha e os números multiplicados pelo tier.
        /// </summary>
        private static GameObject Cria(ObjectDB db, DefEquip d)
        {
            // A cached clone is returned only if Unity still considers it alive. A destroyed one
            // fails the null check and is rebuilt.
            if (_prefabs.TryGetValue(d.Prefab, out var feito) && feito != null) return feito;

            // The base is looked up again on every build, so a base item missing from this
            // ObjectDB means the piece is not created and gets no recipe.
            GameObject fonte = db.GetItemPrefab(d.Base);
            if (fonte == null)
            {
                // The warning is skipped when the base carries the Adagas prefix and
                // Adagas.ModPresente is false. A missing dual-dagger base is expected in that
                // case, but the piece is still not created.
                if (!d.Base.StartsWith(Adagas.Prefixo) || Adagas.ModPresente)
                    Plugin.Log.LogWarning($"[Equip] base '{d.Base}' nao existe; {d.Prefab} nao criado.");
                return null;
            }

            Linha linha = d.Linha;
            GameObject modelo = ModeloValido(db, d, fonte);
            // The clone is made from the model when one is valid, so the mesh and effects come
            // from the model. The numbers are then taken back from the base in NumerosDaBase.
            GameObject clone = UnityEngine.Object.Instantiate(modelo ?? fonte, Criaturas.Criaturas.Raiz);
            // Renaming the clone to the prefab name is what lets Def, TemDreno and the hash tables
            // recognise it later.
            clone.name = d.Prefab;
            ItemDrop drop = clone.GetComponent<ItemDrop>();
            // With a model, the clone's SharedData is replaced with the base's numbers plus the
            // model's look. Without one, Modelo is cleared so the model-only tinting further down
            // is skipped for this piece.
            if (modelo != null) drop.m_itemData.m_shared = NumerosDaBase(fonte, drop.m_itemData.m_shared);
            else d.Modelo = null;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = d.Nome;
            // Example: with EquipPorTier at 1.2, tier 11 gives 1.2² = 1.44. With EquipDano at 1.5
            // that makes every damage type 2.16× the base.
            float f = DoTier(d.Tier);
            // The config multiplier applies even at tier 9, where DoTier is 1.
            float dano = Cfg.EquipDano.Value * f, armadura = Cfg.EquipArmadura.Value * f;
            if (d.EhArma)
            {
                // Both base damage and per-upgrade-level damage are scaled, so upgraded items keep
                // the same ratio to the base.
                shared.m_damages.Modify(dano); shared.m_damagesPerLevel.Modify(dano);
                // The weapon description appends live config values: burn share as a percentage,
                // burn seconds and Corruption per hit, plus the tier's traits text. A config
                // change shows only after the item is rebuilt.
                shared.m_description = $"{linha.Arma}\n\n<color=#b48cff>Chama Negra:</color> o golpe acende o alvo, que queima {Cfg.ChamaNegraDano.Value:P0} do dano em {Cfg.ChamaNegraSegundos.Value:0} s; cada golpe no Helheim soma {Cfg.DrenoCorrupcao.Value:0.#} de Corrupção." + Tracos.Texto(d.Tier);
            }
            else
            {
                // Non-weapons scale armor and block power, with their per-level values, by the
                // same factor. Fields the base leaves at zero stay zero.
                shared.m_armor *= armadura; shared.m_armorPerLevel *= armadura;
                shared.m_blockPower *= armadura; shared.m_blockPowerPerLevel *= armadura;
                // The description follows the set: Agil uses the light text, Mago the mage text,
                // and Pesado or Nenhum the heavy text.
                shared.m_description = d.Conjunto == Conjunto.Agil ? linha.Leve
                    : d.Conjunto == Conjunto.Mago ? linha.Mago : linha.Pesada;
            }
            // A new array receives the tinted icons at strength 0.55. Items without icons keep
            // whatever they had.
            if (shared.m_icons != null && shared.m_icons.Length > 0)
            {
                var icones = new Sprite[shared.m_icons.Length];
                for (int i = 0; i < icones.Length; i++) icones[i] = Icone.Tinge(shared.m_icons[i], linha.Veias, 0.55f);
                shared.m_icons = icones;
            }
            // The item data points at this clone, so copies spawned from it, such as drops, create
            // this prefab rather than the base or the model.
            drop.m_itemData.m_dropPrefab = clone;

            // The first icon, if any, is passed on for the set marking; null when the item has no
            // icons.
            Conjuntos.Marca(shared, d.Conjunto, d.Tier, db,
                shared.m_icons is { Length: > 0 } ? shared.m_icons[0] : null);
            // The last argument tells Corrompe whether the look came from a model, which is true
            // only when a valid model was used above.
            Criaturas.Criaturas.Corrompe(clone, linha.Veias, 0.9f, 0.8f, true, d.Modelo != null);
            if (d.Modelo != null) PintaEfeitosDoModelo(clone, linha.Veias);
            // The Black Flame effect is copied in the line's Brasa colour.
            ChamaNegra.Copia(db, clone, d.ModeloOuBase, linha.Brasa);
            // The clone is cached only after it is fully set up. A build that returned early above
            // leaves no cache entry, so a later call tries again.
            _prefabs[d.Prefab] = clone;
            return clone;
        }

        private static Piece.Requirement Req(string material, int qtd, int porNivel)
        {
            GameObject go = Materiais.Prefab(material);
            // Returns null when the material prefab is unknown or both amounts are zero or less.
            // Callers drop null entries, which is how capes end up with no iron requirement.
            if (go == null || (qtd <= 0 && porNivel <= 0)) return null;
            // Resources are marked recoverable.
            return new Piece.Requirement { m_resItem = go.GetComponent<ItemDrop>(), m_amount = qtd, m_amountPerLevel = porNivel, m_recover = true };
        }

        /// <summary>
        /// Number of recipes added by the last Registra call that added any. A call with no forge
        /// station leaves the earlier count in place.
        /// </summary>
        internal static int Receitas { get; private set; }

        /// <summary>
        /// Registra os itens no ObjectDB e no ZNetScene e, havendo a Forja de Helheim, as receitas deles.
        /// </summary>
        internal static void Registra(ObjectDB db)
        {
            // Returns without doing anything until the ObjectDB has its item list loaded, so
            // calling it early is harmless.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            Materiais.RegistraNoDb(db);
            ChamaNoAlvo.Registra(db);
            Tracos.Registra(db);
            // Set effects are registered for every line and all three armor sets, 4 × 3 calls,
            // before any item is built.
            foreach (Linha linha in Linhas)
                foreach (Conjunto conjunto in new[] { Conjunto.Pesado, Conjunto.Agil, Conjunto.Mago })
                    Conjuntos.Efeito(conjunto, linha.Tier, db);

            // The station is read once. When it is null, the items are still registered but no
            // recipes are made.
            CraftingStation estacao = Forja.Estacao;
            int feitas = 0;
            foreach (DefEquip d in Defs)
            {
                GameObject item = Cria(db, d);
                if (item == null) continue;
                // The Contains checks and keyed assignments keep repeated calls from adding an
                // item twice, and Cria returns the cached clone.
                if (!db.m_items.Contains(item)) db.m_items.Add(item);
                // The hash index is set directly, so lookups by hash find the item without waiting
                // for the game to rebuild its index.
                db.m_itemByHash[d.Prefab.GetStableHashCode()] = item;
                // ZNetScene may not exist yet, e.g. when only the ObjectDB is loaded. In that case
                // the network registration is skipped on this call.
                if (ZNetScene.instance != null)
                {
                    if (!ZNetScene.instance.m_prefabs.Contains(item)) ZNetScene.instance.m_prefabs.Add(item);
                    ZNetScene.instance.m_namedPrefabs[d.Prefab.GetStableHashCode()] = item;
                }
                // Without a station the loop moves on after registration, so feitas stays 0 and
                // Receitas is not updated.
                if (estacao == null) continue;

                string nomeReceita = "Recipe_" + d.Prefab;
                // Any earlier recipe with this name is removed first, so calling Registra again
                // replaces recipes rather than stacking duplicates.
                db.m_recipes.RemoveAll(r => r != null && r.name == nomeReceita);
                var custo = Custo(d.Tipo);
                var requisitos = new List<Piece.Requirement>();
                // Three possible inputs: Sepulcral iron, the line's own material and Shadow
                // Essence. Any that Req rejects is left out.
                foreach (Piece.Requirement req in new[]
                {
                    Req("Helheim_FerroSepulcral", custo.Ferro, custo.FerroNivel),
                    Req(d.Linha.Material, custo.Mat, custo.MatNivel),
                    Req("Helheim_EssenciaSombria", custo.Sombria, custo.SombriaNivel)
                })
                    if (req != null) requisitos.Add(req);

                // The station also repairs the item, and it is usable from station level 1.
                Recipe receita = ScriptableObject.CreateInstance<Recipe>();
                receita.name = nomeReceita;
                receita.m_item = item.GetComponent<ItemDrop>();
                receita.m_amount = 1;
                receita.m_enabled = true;
                receita.m_craftingStation = estacao;
                receita.m_repairStation = estacao;
                receita.m_minStationLevel = 1;
                receita.m_resources = requisitos.ToArray();
                db.m_recipes.Add(receita);
                feitas++;
            }
            // The summary is logged and Receitas set only when at least one recipe was made.
            if (feitas > 0)
            {
                Receitas = feitas;
                Plugin.Log.LogInfo($"[Equip] {Linhas.Length} linha(s): {feitas} receitas na Forja de Helheim.");
            }
            // Mount items are registered after the gear, even when the station is null. The call
            // receives that null station.
            Expedicao.Montaria.RegistraItens(db, estacao);
        }

        /// <summary>O item é uma das nossas armas (as que drenam Corrupção)?</summary>
        internal static bool TemDreno(ItemDrop.ItemData it)
        {
            // A null item, or one without a drop prefab, counts as not ours. Otherwise the lookup
            // is by the drop prefab's name.
            DefEquip d = it?.m_dropPrefab != null ? Def(it.m_dropPrefab.name) : null;
            return d != null && d.EhArma;
        }

        /// <summary>
        /// Tinge luzes, materiais e partículas do modelo na cor da linha, preservando a claridade
        /// de cada cor.
        /// </summary>
        internal static void PintaEfeitosDoModelo(GameObject go, Color veias)
        {
            // Normalises the line colour so its strongest channel is 1. The 0.01 floor keeps a
            // black colour from dividing by zero. Example: veias (0.6, 0.4, 0.85) has max 0.85,
            // giving (0.71, 0.47, 1).
            float max = Mathf.Max(veias.r, Mathf.Max(veias.g, veias.b, 0.01f));
            Color cor = new Color(veias.r / max, veias.g / max, veias.b / max, 1f);

            Color Tinge(Color z)
            {
                // Keeps the original brightness as its strongest channel and swaps the hue.
                // Example with cor above: (0.2, 0.9, 0.5, 0.7) has o = 0.9, giving (0.64, 0.42,
                // 0.9, 0.7) with alpha kept.
                float o = Mathf.Max(z.r, Mathf.Max(z.g, z.b));
                return new Color(cor.r * o, cor.g * o, cor.b * o, z.a);
            }

            Gradient? TingeG(Gradient d)
            {
                if (d == null) return null;
                GradientColorKey[] chaves = d.colorKeys;
                for (int i = 0; i < chaves.Length; i++) chaves[i].color = Tinge(chaves[i].color);
                // A new gradient is built with the same mode and alpha keys, so only hue changes.
                var novo = new Gradient { mode = d.mode };
                novo.SetKeys(chaves, d.alphaKeys);
                return novo;
            }

            ParticleSystem.MinMaxGradient TingeM(ParticleSystem.MinMaxGradient m)
            {
                switch (m.mode)
                {
                    case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(Tinge(m.color));
                    case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(Tinge(m.colorMin), Tinge(m.colorMax));
                    case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(TingeG(m.gradientMin), TingeG(m.gradientMax));
                    // Any other mode, such as a single gradient, tints the main gradient and keeps
                    // the original mode.
                    default: return new ParticleSystem.MinMaxGradient(TingeG(m.gradient)) { mode = m.mode };
                }
            }

            int tingidos = 0;
            // Inactive children are included, so effects that switch on later are tinted too.
            foreach (Light luz in go.GetComponentsInChildren<Light>(true))
            {
                luz.color = Tinge(luz.color);
                tingidos++;
            }
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped here; their materials are copied and tinted in
                // the particle loop below.
                if (r is ParticleSystemRenderer) continue;
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    // Unlit materials with a colour are tinted through _Color. Lit materials are
                    // touched only when emission is switched on.
                    if (m.shader.name.Contains("Unlit") && m.HasProperty("_Color"))
                    { m.color = Tinge(m.color); tingidos++; }
                    else if (m.HasProperty("_EmissionColor") && m.IsKeywordEnabled("_EMISSION"))
                    {
                        // com mapa de emissão a cor fica como está
                        if (m.HasProperty("_EmissionMap") && m.GetTexture("_EmissionMap") != null) continue;
                        // Both the emission colour and the main colour, if present, are tinted,
                        // and the material counts once.
                        m.SetColor("_EmissionColor", Tinge(m.GetColor("_EmissionColor"))); if (m.HasProperty("_Color")) m.color = Tinge(m.color); tingidos++;
                    }
                }
            }
            // Start colour is always tinted. Colour over lifetime and colour-mode custom data are
            // tinted only when their modules are enabled.
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                main.startColor = TingeM(main.startColor);
                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                if (col.enabled) col.color = TingeM(col.color);
                ParticleSystem.CustomDataModule cd = ps.customData;
                if (cd.enabled) foreach (ParticleSystemCustomData dado in new[] { ParticleSystemCustomData.Custom1, ParticleSystemCustomData.Custom2 })
                    {
                        if (cd.GetMode(dado) == ParticleSystemCustomDataMode.Color) cd.SetColor(dado, TingeM(cd.GetColor(dado)));
                    }
                ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
                if (r != null && r.sharedMaterial != null)
                {
                    // cópia do material, com nome próprio, para não tingir o original
                    Material sm = r.sharedMaterial, cp = new Material(sm) { name = sm.name + "_helheim" };
                    foreach (string q in new[] { "_Color", "_TintColor", "_EmissionColor" })
                        if (cp.HasProperty(q)) cp.SetColor(q, Tinge(cp.GetColor(q)));
                    // The renderer now uses the tinted copy.
                    r.sharedMaterial = cp;
                }
                tingidos++;
            }
            // The count covers lights, tinted materials and particle systems; nothing is logged
            // when none were found.
            if (tingidos > 0) Plugin.Log.LogInfo($"[Equip] {go.name}: {tingidos} efeito(s) do modelo na cor da linha.");
        }

    }
}
