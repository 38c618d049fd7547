/*
 * Registers three coroutine tests in the "helheim" group that exercise the camp reached through
 * the tier-9 route point. Each test first runs NoAcampamento, which opens the temple if needed,
 * teleports there and waits until both resident traders exist; Npc then finds each one by its
 * TipoObjeto mark. MoradoresDoAcampamento checks who the residents are, where they stand and the
 * heat at the portal exit. LojaDoAcampamento toggles boss keys and the catalog config to check
 * tier unlocking, prices and sell-back. MissoesDaEmissaria clears active quests, then accepts,
 * completes and claims a kill quest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CysaNia.Abertura;
using CysaNia.Acampamento;
using CysaNia.Viagem;
using UnityEngine;
using ValheimMMO.Cities;
using ValheimMMO.Hunts;
using ValheimMMO.Merchant;
using ValheimMMO.Quests;

namespace CysaNia.Testing;

// O assentamento do Fenvelor dentro do ciclo: os dois moradores no portal da
// saída, o catálogo liberado conforme os chefes do Helheim caem, preços, venda
// e as missões da emissária.
internal static class AcampamentoTests
{
    /// <summary>
    /// Group name passed to T.Registrar for every test in this class.
    /// </summary>
    private const string G = "helheim";

    /// <summary>
    /// Each entry pairs the description shown in results with a method returning IEnumerator, so T
    /// can step it as a coroutine.
    /// </summary>
    internal static void Registrar()
    {
        T.Registrar(G, "acampamento: mercador e emissaria do Fenvelor no acampamento", MoradoresDoAcampamento);
        T.Registrar(G, "acampamento: catalogo liberado chefe a chefe, precos e venda", LojaDoAcampamento);
        T.Registrar(G, "acampamento: missoes do Helheim (aceitar, abater, concluir)", MissoesDaEmissaria);
    }

    /// <summary>
    /// Read fresh on each access, so it is null whenever there is no local player; each test checks
    /// that before anything else.
    /// </summary>
    private static Player Eu => Player.m_localPlayer;

    /// <summary>
    /// Scans every Trader in the scene, unsorted, and returns the first whose Marca tag equals the
    /// requested type, or null if none is loaded. NoAcampamento polls this repeatedly, so each poll
    /// is a full scene scan.
    /// </summary>
    private static Trader Npc(TipoObjeto tipo)
    {
        foreach (Trader t in UnityEngine.Object.FindObjectsByType<Trader>(FindObjectsSortMode.None))
        {
            if (t != null && Marca.De(t) == tipo)
            {
                return t;
            }
        }

        return null;
    }

    // Ida ao acampamento: teleporta ao portal e espera os dois moradores
    // aparecerem. O personagem fica no ponto de spawn — os testes de loja
    // trocam de lugar quando o teste pede.
    private static IEnumerator NoAcampamento()
    {
        // Templo.Abre runs only when Chaves.EstaAberto is false, so an already open temple is left
        // as it is.
        if (!Chaves.EstaAberto)
        {
            Templo.Abre();
        }

        // Rota.PontoDoTier(9) is the camp destination used by all three tests.
        Rota.Leva(Eu, Rota.PontoDoTier(9));
        // Up to 90 s for the teleport to finish, then 2 s to settle, then up to 20 s for both
        // residents to appear.
        yield return T.EsperaAte(() => !Eu.IsTeleporting(), 90f, "teleporte ao acampamento");
        yield return T.Espera(2f);
        yield return T.EsperaAte(() => Npc(TipoObjeto.Mercador) != null && Npc(TipoObjeto.Emissario) != null,
            20f, "os dois moradores carregados");
    }

    private static IEnumerator MoradoresDoAcampamento()
    {
        if (Eu == null)
        {
            T.Ok(false, "personagem");
            yield break;
        }

        yield return NoAcampamento();

        Trader mercador = Npc(TipoObjeto.Mercador);
        Trader emissaria = Npc(TipoObjeto.Emissario);
        // If the residents never appeared, the test stops here instead of dereferencing a null
        // trader.
        if (mercador == null || emissaria == null)
        {
            yield break;
        }

        // The same two Trader objects must be recognised by the city, quest and merchant systems,
        // with the shop at tier 9.
        T.Ok(CitySystem.IsCityMerchant(mercador), "o Fenvelor reconhece o mercador");
        T.Ok(CitySystem.IsQuestNpc(emissaria), "o Fenvelor reconhece a emissaria");
        T.Ok(MerchantSpawner.IsMerchant(mercador) && MerchantSpawner.TierOf(mercador) == 9,
            "loja do Fenvelor no tier do Helheim");
        T.Igual("Mercador da Expedição", mercador.m_name, "nome do mercador");
        T.Igual("Emissária da Expedição", emissaria.m_name, "nome da emissaria");
        // The merchant must stand within 2 m of the position Moradores.Mercador() gives.
        T.Ok(Vector3.Distance(mercador.transform.position, Moradores.Mercador()) < 2f, "mercador no lugar");

        // Sai pelo portal e olha para os dois moradores, ao meio-dia: nada de
        // calor de lava no acampamento.
        Vector3 fora = Objetos.Saida(Objetos.PortalDoAcampamento(), Objetos.GiroDoAcampamento());
        // Ground height plus 0.2 m keeps the player just above the terrain at the exit point.
        fora.y = ZoneSystem.instance.GetGroundHeight(fora) + 0.2f;
        // Body position, velocity and transform are all set, so physics and transform agree and no
        // leftover velocity moves the player off the spot.
        Eu.m_body.position = fora;
        Eu.m_body.velocity = Vector3.zero;
        Eu.transform.position = fora;
        // Aims at the midpoint between the two residents, so both should be in the screenshot.
        Vector3 meio = (mercador.transform.position + emissaria.transform.position) * 0.5f;
        Eu.SetLookDir((meio - Eu.transform.position).normalized, 0f);
        // The time-of-day override stays on until the end of this test, where it is switched off.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;
        yield return T.Espera(3f);
        // Heat must be under 0.05 after 3 s at the exit; the note below only records ocean heat,
        // water and biome and asserts nothing.
        T.Ok(Eu.m_lavaHeatLevel < 0.05f, $"sem calor de lava das Cinzas no acampamento (calor {Eu.m_lavaHeatLevel:0.00})");
        T.Nota($"na saida do portal: calor lava {Eu.m_lavaHeatLevel:0.00}, oceano {Eu.m_ashlandsOceanHeatLevel:0.00}, " +
               $"na agua {Eu.InWater()}, cinzas {WorldGenerator.IsAshlands(Eu.transform.position.x, Eu.transform.position.z)}");
        yield return TelaTests.Print("acamp-1-moradores");

        // Sete metros adiante do portal: anota o calor e a água ali também.
        Vector3 longe = Objetos.PortalDoAcampamento() + Objetos.GiroDoAcampamento() * new Vector3(0f, 0f, 7f);
        // Rotating the local offset (0, 0, 7) by the camp rotation places the point seven metres
        // along the portal's facing.
        longe.y = ZoneSystem.instance.GetGroundHeight(longe) + 0.2f;
        Eu.m_body.position = longe;
        Eu.m_body.velocity = Vector3.zero;
        Eu.transform.position = longe;
        yield return T.Espera(3f);
        T.Nota($"a 7 m do portal: calor lava {Eu.m_lavaHeatLevel:0.00}, oceano {Eu.m_ashlandsOceanHeatLevel:0.00}, na agua {Eu.InWater()}");
        yield return TelaTests.Print("acamp-1b-longe-do-portal");
        // Hands time of day back to the environment.
        EnvMan.instance.m_debugTimeOfDay = false;
    }

    /// <summary>
    /// Sets Trader_GetAvailableItems_Patch.InStore only for the duration of GetAvailableItems; the
    /// finally clears it even if the call throws.
    /// </summary>
    private static List<Trader.TradeItem> Catalogo(Trader mercador)
    {
        Trader_GetAvailableItems_Patch.InStore = true;
        try
        {
            return mercador.GetAvailableItems();
        }
        finally
        {
            Trader_GetAvailableItems_Patch.InStore = false;
        }
    }

    // A loja do acampamento é o catálogo de tier 9: espada sepulcral,
    // hidromel de purificação em lote e os itens do Fenvelor. O tier 10 só
    // aparece depois que o Rei cai.
    private static IEnumerator LojaDoAcampamento()
    {
        if (Eu == null)
        {
            T.Ok(false, "personagem");
            yield break;
        }

        yield return NoAcampamento();
        Trader mercador = Npc(TipoObjeto.Mercador);
        if (mercador == null)
        {
            yield break;
        }

        // A progressão do acampamento conta os chefes que o jogador derrotou.
        bool reiMorto = Chaves.Tem("helheim_rei_derrotado");
        // The prior state of all four boss keys is saved so the finally can put them back.
        bool maeMorta = Chaves.Tem("helheim_mae_derrotada");
        bool forjadorMorto = Chaves.Tem("helheim_forjador_derrotado");
        bool helMorta = Chaves.Tem("helheim_hel_derrotada");
        // The original catalog string is kept so the finally can restore it after the coronet
        // entry is appended.
        string cfgOriginal = Cfg.LojaCatalogo.Value;
        try
        {
            // coroa partida no tier 10, a 7777
            Cfg.LojaCatalogo.Value = cfgOriginal + ",Helheim_CoroaPartida=10:7777";
            // Sem nenhum chefe derrotado: só o catálogo de tier 9.
            Chaves.Desliga("helheim_rei_derrotado");
            // All four keys are cleared so the first catalog read has no boss defeated.
            Chaves.Desliga("helheim_mae_derrotada");
            Chaves.Desliga("helheim_forjador_derrotado");
            Chaves.Desliga("helheim_hel_derrotada");
            var antes = Catalogo(mercador);
            // Items are matched by prefab GameObject name.
            var espada = antes.Find(t => t.m_prefab.gameObject.name == "Helheim_EspadaSepulcral");
            T.Ok(espada != null, "tier 9 a venda desde o portal (espada sepulcral)");
            // The null-conditional with 0 makes a missing sword fail the comparison instead of
            // throwing.
            T.Igual(58000, espada?.m_price ?? 0, "espada sepulcral: 58.000 (SwordGold 45.000 x 1,3)");
            var hidromel = antes.Find(t => t.m_prefab.gameObject.name == "Helheim_HidromelPurificacao");
            // The price is per lot: a stack of 5 must cost 5 × 600 = 3000.
            T.Ok(hidromel != null && hidromel.m_stack > 1 && hidromel.m_price == 600 * hidromel.m_stack,
                "hidromel vendido em lote, 600 cada");
            // Any prefab whose name starts with MMO_ counts as a Fenvelor item.
            T.Ok(antes.Exists(t => t.m_prefab.gameObject.name.StartsWith("MMO_")),
                "pocoes e itens do Fenvelor continuam a venda");
            // The coronet was added to the config at tier 10, so its absence shows tier 10 is
            // still locked.
            T.Ok(!antes.Exists(t => t.m_prefab.gameObject.name == "Helheim_CoroaPartida"),
                "tier 10 fechado com o Rei vivo");

            // Mata o Rei e o catálogo ganha o tier 10 sozinho
            Chaves.Liga("helheim_rei_derrotado");
            // Setting the king key alone must make Progresso.Liberado(10) true within 5 s.
            yield return T.EsperaAte(() => Progresso.Liberado(10), 5f, "Rei morto libera o tier 10");
            var depois = Catalogo(mercador);
            var coroa = depois.Find(t => t.m_prefab.gameObject.name == "Helheim_CoroaPartida");
            // A price of 7777 shows the entry came from the appended config line.
            T.Ok(coroa != null && coroa.m_price == 7777, "tier 10 a venda depois do Rei");
            T.Igual(10, Progresso.Fronteira(), "fronteira no tier 10");
        }
        finally
        {
            // The king key is switched back on or off to match its prior state; the other three
            // are switched back on only if they had been on.
            Cfg.LojaCatalogo.Value = cfgOriginal;
            // Restaura as chaves dos chefes
            if (reiMorto) Chaves.Liga("helheim_rei_derrotado");
            else          Chaves.Desliga("helheim_rei_derrotado");
            if (maeMorta) Chaves.Liga("helheim_mae_derrotada");
            if (forjadorMorto) Chaves.Liga("helheim_forjador_derrotado");
            if (helMorta) Chaves.Liga("helheim_hel_derrotada");
        }

        // Preço de venda na tabela e nos dois sentidos: o mercador compra por
        // 20% do preço da tabela — espada = 11.600
        T.Igual(58000, MerchantTable.OuroDe("Helheim_EspadaSepulcral"), "o Fenvelor conhece o preco da espada");
        // The inventory is emptied first, so the Find calls below return the items just added.
        Eu.GetInventory().RemoveAll();
        Eu.GetInventory().AddItem("Helheim_EspadaSepulcral", 1, 1, 0, 0L, "", false, false);
        Eu.GetInventory().AddItem("Helheim_OssoCorrompido", 20, 1, 0, 0L, "", false, false);
        Eu.GetInventory().AddItem("Helheim_TrofeuRei", 1, 1, 0, 0L, "", false, false);
        var itens = Eu.GetInventory().GetAllItems();
        var itemEspada = itens.Find(i => i.m_dropPrefab.name == "Helheim_EspadaSepulcral");
        var itemOsso = itens.Find(i => i.m_dropPrefab.name == "Helheim_OssoCorrompido");
        // The merchant pays 20% of the 58000 table price, which is 11600.
        T.Igual(11600, MerchantSellUI.UnitBuyPrice(itemEspada), "mercador paga 20% da espada");
        T.Ok(MerchantSellUI.CanSell(itemOsso), "osso corrompido vendavel");
        // Unit price 300 for each of the 20 bones.
        T.Igual(300, MerchantSellUI.UnitBuyPrice(itemOsso), "osso corrompido: 300");

        // De frente ao mercador, a 2 m, ao meio-dia.
        Vector3 perto = mercador.transform.position + mercador.transform.forward * 2.2f;
        // Stands 2.2 m in front of the merchant, at ground height plus 0.2 m.
        perto.y = ZoneSystem.instance.GetGroundHeight(perto) + 0.2f;
        Eu.m_body.position = perto;
        Eu.m_body.velocity = Vector3.zero;
        Eu.transform.position = perto;
        // Faces the merchant so the open store and the NPC share the screenshot.
        Eu.SetLookDir((mercador.transform.position - perto).normalized, 0f);
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;
        yield return T.Espera(1f);

        // Interacting must open StoreGui within 5 s, and the store must still be open after the
        // 1.5 s wait and the screenshot.
        mercador.Interact(Eu, false, false);
        yield return T.EsperaAte(() => StoreGui.IsVisible(), 5f, "loja abre");
        yield return T.Espera(1.5f);
        yield return TelaTests.Print("acamp-2-loja");
        // A loja continua aberta ao lado do mercador.
        T.Ok(StoreGui.IsVisible(), "loja continua aberta ao lado do mercador");
        // Closes the store and ends the time override before emptying the inventory.
        StoreGui.instance.Hide();
        EnvMan.instance.m_debugTimeOfDay = false;
        // Limpa a mochila.
        Eu.GetInventory().RemoveAll();
        yield return T.Espera(0.5f);
    }

    // A emissária do acampamento: três missões por dia, tudo de Helheim.
    private static IEnumerator MissoesDaEmissaria()
    {
        if (Eu == null)
        {
            T.Ok(false, "personagem");
            yield break;
        }

        yield return NoAcampamento();
        Trader emissaria = Npc(TipoObjeto.Emissario);
        if (emissaria == null)
        {
            yield break;
        }

        // Quest state is loaded before QuestSystem._active is read.
        QuestSystem.EnsureLoaded(Eu);
        // Abandona as missões ativas antes de começar.
        foreach (Quest q in new List<Quest>(QuestSystem._active))
        {
            // The loop runs over a copy because Abandon changes _active while it iterates.
            QuestSystem.Abandon(Eu, q, out _);
        }

        // Today's tier-9 quests; the checks need exactly 3, all Helheim_ targets at tier 9, and at
        // least one delivery.
        var hoje = QuestSystem.TodayFor(Eu, 9);
        T.Igual(3, hoje.Count, "tres missoes por dia");
        T.Ok(hoje.TrueForAll(q => q.Target.StartsWith("Helheim_") && q.Tier == 9), "todas do Helheim");
        T.Ok(hoje.Exists(q => q.Kind == QuestKind.Delivery), "uma de entrega");
        // Hunts at tier 9 must not exist for the emissary.
        T.Ok(HuntSystem.For(9) == null, "sem cacada do Deep North na emissaria");

        foreach (Quest q in hoje)
        {
            T.Nota($"missao: {q.Title} -- {q.GoldReward} ouro, {q.XpReward} XP");
        }

        // Takes the first unclaimed kill quest; if there is none, the accept, kill and claim
        // checks are skipped.
        Quest aceitavel = hoje.Find(q => q.Kind == QuestKind.Kill && !q.Claimed);
        if (aceitavel != null)
        {
            T.Ok(QuestSystem.Accept(Eu, aceitavel, out string e1), "aceitar (" + e1 + ")");
            // One OnKill call per required kill on the quest's target should mark it Complete.
            for (int i = 0; i < aceitavel.Required; i++)
            {
                QuestSystem.OnKill(aceitavel.Target, 0);
            }

            T.Ok(aceitavel.Complete, "abates contam");
            // Coins are counted before the claim, so the increase must equal GoldReward exactly.
            int antes = Eu.GetInventory().CountItems("$item_coins");
            T.Ok(QuestSystem.Claim(Eu, aceitavel, out string e2), "concluir (" + e2 + ")");
            T.Igual(antes + aceitavel.GoldReward, Eu.GetInventory().CountItems("$item_coins"), "ouro da missao na mochila");
        }

        // Interacting must open QuestNpcUI within 5 s, and its title must contain HELHEIM.
        emissaria.Interact(Eu, false, false);
        yield return T.EsperaAte(() => QuestNpcUI.IsOpen, 5f, "janela de missoes abre");
        yield return T.Espera(1.5f);
        T.Ok(QuestNpcUI._win.Title.text.Contains("HELHEIM"), "titulo da janela");
        yield return TelaTests.Print("acamp-3-missoes");
        QuestNpcUI.Close();

        // Limpa a mochila.
        Eu.GetInventory().RemoveAll();
    }
}
