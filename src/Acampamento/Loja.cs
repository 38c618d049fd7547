using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimMMO;
using ValheimMMO.Config;
using ValheimMMO.Merchant;

namespace CysaNia.Acampamento
{
    // A loja do Mercador da Expedição: ao estoque do Fenvelor soma o
    // catálogo próprio da config (prefab=tier:ouro), só com os itens cujo
    // setor já foi liberado e que ainda não estão à venda.
    internal static class Loja
    {
        // prefab=tier:ouro, um item por entrada
        private static readonly List<Entrada> _catalogo = new List<Entrada>();
        /// <summary>
        /// Entries by prefab name, compared ordinally, so "wood" and "Wood" are different items;
        /// the list keeps file order for the stock and this map answers price and tier lookups.
        /// </summary>
        private static readonly Dictionary<string, Entrada> _porPrefab = new Dictionary<string, Entrada>(StringComparer.Ordinal);
        /// <summary>
        /// Sell prices from LojaPrecosVenda, rebuilt only when the config string changes.
        /// </summary>
        private static readonly Dictionary<string, int> _venda = new Dictionary<string, int>(StringComparer.Ordinal);

        internal struct Entrada { public string Prefab; public int Tier; public int Ouro; }
        /// <summary>
        /// Last catalogue string parsed; a different string rebuilds both the list and the map.
        /// </summary>
        private static string _catalogoLido;
        private static string _vendaLido;

        private static void Garante()
        {
            // Reparses only when the config text changed, so the frequent lookups cost one string
            // comparison.
            string s = Cfg.LojaCatalogo?.Value ?? "";
            if (s == _catalogoLido) { return; }
            _catalogoLido = s;
            _catalogo.Clear();
            _porPrefab.Clear();
            // The user's text is read first and the default catalogue after it; since the first
            // entry for a prefab wins, the user's tier and price override the default, and default
            // items the user left out still appear.
            Le(s, avisa: true);
            Le((Cfg.LojaCatalogo?.DefaultValue as string) ?? "", avisa: false);
        }

        private static void Le(string cru, bool avisa)
        {
            // Entries may be split by commas, semicolons or line breaks, and empty pieces are
            // dropped.
            string[] linhas = cru.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < linhas.Length; i++)
            {
                string l = linhas[i].Trim();
                int eq = l.IndexOf('=');
                // The colon is searched only after the '=', so "a=9:40" gives tier 9 and price 40
                // and any colon inside the prefab part is ignored.
                int doisPontos = eq > 0 ? l.IndexOf(':', eq + 1) : -1;
                // An entry is rejected if it has no name before '=', no colon after it, a tier
                // that isn't an integer, or a price of zero or less; the tier itself is not
                // range-checked.
                if (eq <= 0 || doisPontos <= eq || !int.TryParse(l.Substring(eq + 1, doisPontos - eq - 1).Trim(), out int tier)
                                         || !int.TryParse(l.Substring(doisPontos + 1).Trim(), out int ouro) || ouro <= 0)
                {
                    // Only the user's text produces warnings; the default catalogue is parsed
                    // quietly.
                    if (avisa) { Plugin.Log.LogWarning("[Loja] entrada fora do formato prefab=tier:ouro, ignorada: '" + l + "'"); }
                    continue;
                }
                string p = l.Substring(0, eq).Trim();
                // A repeated prefab keeps its first entry, whether it came from the user's text or
                // the default.
                if (_porPrefab.ContainsKey(p)) { continue; }    // o primeiro vale
                var e = new Entrada { Prefab = p, Tier = tier, Ouro = ouro };
                _porPrefab[p] = e;
                _catalogo.Add(e);
            }
        }

        // ouro que o catálogo deste módulo pede pelo item do prefab, 0 se a
        // loja não o vende. O MerchantTable.OuroDe patchado consulta este
        // catálogo quando não acha preço.
        internal static int OuroDe(string prefab)
        {
            Garante();
            return prefab != null && _porPrefab.TryGetValue(prefab, out Entrada e) ? e.Ouro : 0;
        }

        internal static int TierDe(string prefab)
        {
            Garante();
            return prefab != null && _porPrefab.TryGetValue(prefab, out Entrada e) ? e.Tier : 0;
        }

        // o que a loja paga pelo item de prefab, 0 se não compra.
        internal static int PrecoDeVenda(string prefab)
        {
            // Same change-triggered cache as the catalogue; the default value is never merged in
            // here.
            string c = Cfg.LojaPrecosVenda?.Value ?? "";
            if (c != _vendaLido)
            {
                _vendaLido = c;
                _venda.Clear();
                string[] pares = c.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < pares.Length; i++)
                {
                    // "a=b=c" splits into three parts and is dropped; a later duplicate key
                    // overwrites the earlier price.
                    string[] kv = pares[i].Split('=');
                    if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out int v) && v > 0)
                    {
                        _venda[kv[0].Trim()] = v;
                    }
                }
            }
            return prefab != null && _venda.TryGetValue(prefab, out int preco) ? preco : 0;
        }

        // estoque = o do Fenvelor + o que o catálogo aqui manda e que ainda
        // não estava nele. A junção sai de uma lista nova todas as vezes.
        internal static List<Trader.TradeItem> Lista(List<Trader.TradeItem> doFenvelor)
        {
            Garante();
            var lista = new List<Trader.TradeItem>();
            var presentes = new HashSet<string>(StringComparer.Ordinal);
            if (doFenvelor != null)
            {
                for (int i = 0; i < doFenvelor.Count; i++)
                {
                    Trader.TradeItem t = doFenvelor[i];
                    // Duplicates within the incoming stock are dropped by prefab name, and the
                    // names seen here stop the catalogue from adding those items again.
                    if (t?.m_prefab != null && presentes.Add(t.m_prefab.gameObject.name))
                    {
                        lista.Add(t);
                    }
                }
            }

            ObjectDB odb = ObjectDB.instance;
            // Before ObjectDB exists, only the incoming stock is returned.
            if (odb == null) { return lista; }
            for (int i = 0; i < _catalogo.Count; i++)
            {
                Entrada e = _catalogo[i];
                // só o que o setor já liberado vende
                if (!Progresso.Liberado(e.Tier)) { continue; }
                // The name is recorded before the prefab is checked, so a catalogue item missing
                // from the game is also reported only once per call.
                if (!presentes.Add(e.Prefab)) { continue; }     // o vanilla ou o Fenvelor já o vendem
                ItemDrop drop = odb.GetItemPrefab(e.Prefab)?.GetComponent<ItemDrop>();
                if (drop?.m_itemData?.m_shared == null)
                {
                    // o prefab não existe no jogo: não monta o item
                    Plugin.Log.LogWarning("[Loja] '" + e.Prefab + "' nao existe no jogo.");
                    continue;
                }

                // The game stacks and prices by batch, so the catalogue price is per unit times
                // the batch size, e.g. 40 gold × 20 = 800, kept between 1 and int.MaxValue.
                int stack = MerchantItems.StackFor(drop.m_itemData.m_shared);
                // o jogo guarda o preço de um lote em um inteiro, e compra
                // por lote
                long preco = (long)e.Ouro * stack;
                if (preco < 1) { preco = 1; }
                if (preco > int.MaxValue) { preco = int.MaxValue; }
                // Empty keys leave the item free of global-key requirements and counters.
                lista.Add(new Trader.TradeItem
                {
                    m_prefab = drop,
                    m_stack = stack,
                    m_price = (int)preco,
                    m_requiredGlobalKey = "",
                    m_name = "",
                    m_tooltip = "",
                    m_buyKey = "",
                    m_incrementKey = "",
                });
            }
            return lista;
        }
    }

    // o estoque do Mercador da Expedição, com a loja do MMO ligada e aberta
    [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
    internal static class Trader_GetAvailableItems_HelheimPatch
    {
        /// <summary>
        /// Runs after other postfixes, so the merge sees the stock they produced.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Trader __instance, ref List<Trader.TradeItem> __result)
        {
            if (!ModConfig.MerchantEnabled.Value || !Moradores.EhMercador(__instance)) { return; }
            // Extends the stock only while the store is being built or is open, so other calls
            // keep the plain list.
            if (!Trader_GetAvailableItems_Patch.InStore && !StoreGui.IsVisible()) { return; }
            __result = Loja.Lista(__result);
        }
    }

    // o preço de compra dos itens do catálogo próprio, quando o MMO não
    // tem nenhum para eles
    [HarmonyPatch(typeof(ValheimMMO.Merchant.MerchantTable), nameof(ValheimMMO.Merchant.MerchantTable.OuroDe))]
    internal static class MerchantTable_OuroDe_HelheimPatch
    {
        private static void Postfix(string prefab, ref int __result)
        {
            // A price already set by the MMO is kept; the catalogue only fills items with no
            // price.
            if (__result > 0) { return; }
            int ouro = Loja.OuroDe(prefab);
            if (ouro > 0) { __result = ouro; }
        }
    }

    // a venda pelo que este catálogo paga fica limitada ao preço de compra
    // vezes o teto de venda do MMO
    [HarmonyPatch(typeof(ValheimMMO.Merchant.MerchantSellUI), nameof(ValheimMMO.Merchant.MerchantSellUI.PrecoDeVenda))]
    internal static class MerchantSellUI_PrecoDeVenda_HelheimPatch
    {
        private static void Postfix(string prefab, ref int __result)
        {
            // Only items the MMO doesn't buy get this catalogue's sale price.
            if (__result > 0) { return; }
            int venda = Loja.PrecoDeVenda(prefab);
            if (venda <= 0) { return; }
            // This call goes through the patched OuroDe, so catalogue-only items have a purchase
            // price here too.
            int ouroDaCompra = MerchantTable.OuroDe(prefab);
            if (ouroDaCompra > 0)
            {
                // Cap example: purchase 100, cap 0.5 gives at most 50; the cap is clamped to 0..1
                // and the result is never below 1.
                venda = Math.Min(venda, Math.Max(1,
                    Mathf.FloorToInt(ouroDaCompra * Mathf.Clamp01(ModConfig.MerchantSellCap.Value))));
            }
            __result = venda;
        }
    }
}
