/*
 * Registers one test under the "helheim" group for purification items and corruption effects. It
 * first checks the catalog: the lantern and mead recipes use Forja.Estacao, and the hammer lists
 * the portable brazier. It then teleports to the ring at the middle of tier 9 plus 8 and checks,
 * one after another, the mead's halving, the held lantern's multiplier, the lit brazier, the Echo
 * at a full bar and the raid reward. Effects, equipment and inventory are cleared between steps so
 * each check measures one source.
 */
using System.Collections;
using System.Collections.Generic;
using CysaNia.Abertura;
using CysaNia.Corrupcao;
using CysaNia.Itens;
using CysaNia.Mundo;
using CysaNia.Viagem;
using UnityEngine;

namespace CysaNia.Testing;

/// <summary>
/// Luz: lanterna e hidromel (receita, moeda, efeito), Braseiro Portátil e o Eco da Corrupção.
/// </summary>
internal static class LuzTests
{
    private const string G = "helheim";

    internal static void Registrar()
    {
        T.Registrar(G, "luz: lanterna, hidromel, braseiro portatil, eco e premio da raid", Tudo);
    }

    private static Player Eu => Player.m_localPlayer;

    /// <summary>
    /// Returns the first inventory item whose drop prefab name matches, or null.
    /// </summary>
    private static ItemDrop.ItemData Item(string prefab)
        => Eu.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);

    private static IEnumerator Tudo()
    {
        if (Eu == null)
        {
            T.Ok(false, "personagem");
            yield break;
        }

        ObjectDB db = ObjectDB.instance;
        foreach (string id in new[] { "Helheim_LanternaPurificacao", "Helheim_HidromelPurificacao" })
        {
            ItemDrop.ItemData d = db.GetItemPrefab(id)?.GetComponent<ItemDrop>()?.m_itemData;
            // Null-conditional lookups make a missing prefab or recipe fail the assertion instead
            // of throwing.
            T.Ok(d != null && db.GetRecipe(d)?.m_craftingStation == Forja.Estacao,
                $"{id}: receita na Forja de Helheim");
        }

        T.Ok(db.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces
                 .Exists(p => p != null && p.name == "Helheim_BraseiroPortatil"),
            "Braseiro Portatil no martelo");

        // The middle of tier 9, 8 degrees further along the ring.
        float meio = (Anel.InicioDoTier(9) + Anel.FimDoTier(9)) * 0.5f;
        Rota.Leva(Eu, Anel.PontoNoMeio(meio + 8f) + Vector3.up * 2f);
        yield return T.EsperaAte(() => !Eu.IsTeleporting(), 90f, "teleporte");
        yield return T.Espera(2f);

        Raid.Recolhe(Eu.transform.position, 120f);
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;

        Eu.SetGodMode(true);
        Eu.UnequipAllItems();
        Eu.GetInventory().RemoveAll();
        // Removes both status effects so no earlier purification is still active when the checks
        // start.
        Eu.GetSEMan().RemoveStatusEffect(StringExtensionMethods.GetStableHashCode("GP_Helheim_VisaoDoRei"), true);
        Eu.GetSEMan().RemoveStatusEffect(StringExtensionMethods.GetStableHashCode("Helheim_Purificado"), true);

        Eu.GetInventory().AddItem("Helheim_HidromelPurificacao", 1, 1, 0, 0L, "", false, false);
        Eu.ConsumeItem(Eu.GetInventory(), Item("Helheim_HidromelPurificacao"), false);
        yield return T.EsperaAte(() => Luz.Purificado(Eu), 3f, "Hidromel de Purificacao aplica o efeito");
        // Set to 10, add 10, expect 15: only half of the added amount counts while the mead effect
        // is active.
        Corrupcao.Corrupcao.Define(Eu, 10f);
        Corrupcao.Corrupcao.Soma(Eu, 10f);
        T.Perto(15f, Corrupcao.Corrupcao.Valor(Eu), 0.1f, "com o hidromel, metade da Corrupcao ganha");

        // A lanterna na mão corta o ganho de Corrupção.
        Eu.GetSEMan().RemoveStatusEffect(StringExtensionMethods.GetStableHashCode("Helheim_Purificado"), true);
        Eu.GetInventory().AddItem("Helheim_LanternaPurificacao", 1, 1, 0, 0L, "", false, false);
        Eu.EquipItem(Item("Helheim_LanternaPurificacao"), true);
        yield return T.EsperaAte(() => Luz.LanternaPerto(Eu), 4f, "Lanterna de Purificacao na mao conta como luz perto");
        T.Ok(Corrupcao.Corrupcao.LuzNaMao(Eu), "lanterna anula o escuro");
        // A multiplier of 0.6 means 40% less gain.
        T.Perto(0.6f, Corrupcao.Corrupcao.MultiplicadorDeGanho(Eu), 0.01f, "lanterna: 40% a menos de Corrupcao");
        yield return TelaTests.Print("luz-1-lanterna");

        // Braseiro Portatil: aceso, conta como fogo.
        Eu.UnequipAllItems();
        yield return T.Espera(1f);
        GameObject prefabBraseiro = ZNetScene.instance.GetPrefab("Helheim_BraseiroPortatil");
        GameObject braseiro = Object.Instantiate(prefabBraseiro,
            Eu.transform.position + Eu.transform.forward * 2f, Quaternion.identity);
        yield return T.EsperaAte(() => Corrupcao.Corrupcao.PertoDoFogo(Eu.transform.position), 6f,
            "Braseiro Portatil aceso e conta como fogo");
        // Taxa also returns a reason through mot, which is added to the label.
        T.Ok(Corrupcao.Corrupcao.Taxa(Eu, out string mot) < 0f, "perto do braseiro a barra desce (" + mot + ")");
        yield return TelaTests.Print("luz-2-braseiro");
        braseiro.GetComponent<ZNetView>().ClaimOwnership();
        ZNetScene.instance.Destroy(braseiro);

        yield return T.Espera(1f);
        // With the bar at 100, an Echo must appear within 60 units in under 30 s.
        Corrupcao.Corrupcao.Define(Eu, 100f);
        yield return T.EsperaAte(() => Eco.Vivo(Eu.transform.position, 60f) != null, 30f, "com a barra em 100, o Eco surge");

        Character eco = Eco.Vivo(Eu.transform.position, 60f);
        if (eco != null)
        {
            Eu.SetLookDir((eco.transform.position - Eu.transform.position).normalized, 0f);
            yield return T.Espera(1f);
            yield return TelaTests.Print("luz-3-eco");
            eco.m_nview.ClaimOwnership();
            ZNetScene.instance.Destroy(eco.gameObject);
        }

        // Corruption, health and inventory are reset so the reward check finds only what
        // Raid.Premia adds.
        Corrupcao.Corrupcao.Define(Eu, 0f);
        Eu.SetHealth(Eu.GetMaxHealth());
        Eu.GetInventory().RemoveAll();

        // A recompensa: três hidromeis.
        Raid.Premia(Eu.transform.position);
        yield return T.EsperaAte(() => Item("Helheim_HidromelPurificacao") != null, 5f, "premio da raid chega na mochila");
        // A missing item counts as a stack of 0, so the check fails instead of throwing.
        T.Igual(3, Item("Helheim_HidromelPurificacao")?.m_stack ?? 0, "3 hidromeis no premio");

        Eu.SetGodMode(false);
        EnvMan.instance.m_debugTimeOfDay = false;
    }
}
