/*
 * Registers three "helheim" tests for the corruption bar: its rate by place and time of day, its
 * stage effects, and the gain from a corrupted creature's hit. Vai teleports the player, waits for
 * arrival and then calls Raid.Recolhe around the arrival point. Hora pins the time of day through
 * EnvMan's debug override. Each test sets the bar directly with Corrupcao.Define, then waits so
 * the periodic update has run before reading Valor, Taxa, the status effect or health.
 */
using System;
using System.Collections;
using CysaNia.Abertura;
using CysaNia.Corrupcao;
using CysaNia.Mundo;
using CysaNia.Viagem;
using UnityEngine;

namespace CysaNia.Testing;

// A Corrupção: sobe dentro do Helheim, mais no escuro, o status no HUD, os
// estágios (regeneração, vida máxima, vinheta) e o golpe dos corrompidos.
internal static class CorrupcaoTests
{
    /// <summary>
    /// Group name passed to T.Registrar for every test in this class.
    /// </summary>
    private const string G = "helheim";

    internal static void Registrar()
    {
        T.Registrar(G, "corrupcao: sobe no anel, mais no escuro, desce no acampamento e fora", SobeEDesce);
        T.Registrar(G, "corrupcao: estagios (regeneracao, vida maxima, vinheta, consumido)", Estagios);
        T.Registrar(G, "corrupcao: golpe de corrompido soma", Golpe);
    }

    private static Player Eu => Player.m_localPlayer;

    /// <summary>
    /// Waits up to 90 s for the teleport, 2 s to settle, then calls Raid.Recolhe with the arrival
    /// position and a 120 m radius.
    /// </summary>
    private static IEnumerator Vai(Vector3 p)
    {
        Rota.Leva(Eu, p);
        yield return T.EsperaAte(() => Eu != null && !Eu.IsTeleporting(), 90f, "fim do teleporte");
        yield return T.Espera(2f);
        Raid.Recolhe(Eu.transform.position, 120f);
    }

    /// <summary>
    /// The fraction is the debug time of day: 0.5 is noon and 0 is midnight in these tests; 1.5 s
    /// lets the change take effect.
    /// </summary>
    private static IEnumerator Hora(float fracao)
    {
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = fracao;
        yield return T.Espera(1.5f);
    }

    private static Vector3 MeioDoTier9()
    {
        // Averages the start and end of tier 9 to get the middle of the band, e.g. 100 and 200
        // give 150, then lifts the point 2 m.
        return Anel.PontoNoMeio((Anel.InicioDoTier(9) + Anel.FimDoTier(9)) * 0.5f) + Vector3.up * 2f;
    }

    private static IEnumerator SobeEDesce()
    {
        if (Eu == null)
        {
            T.Ok(false, "personagem");
            yield break;
        }

        // Equipment and inventory are emptied before any rate is measured.
        Eu.UnequipAllItems();
        Eu.GetInventory().RemoveAll();
        yield return Vai(MeioDoTier9());
        yield return Hora(0.5f); // meio-dia

        // Sobe devagar de dia; no escuro a taxa é multiplicada.
        Corrupcao.Corrupcao.Define(Eu, 10f);
        float inicial = Corrupcao.Corrupcao.Valor(Eu);
        yield return T.Espera(6f);
        float dia = Corrupcao.Corrupcao.Valor(Eu) - inicial;
        T.Nota($"de dia no tier 9: +{dia:0.0} em 6 s (taxa agora {Corrupcao.Corrupcao.Taxa(Eu, out string noDia):0.00}/s, {noDia})");
        // A gain between 0.5 and 3 in 6 s means about 0.08 to 0.5 per second.
        T.Ok(dia > 0.5f && dia < 3f, "de dia, sobe devagar");

        // O status aparece no HUD, com a porcentagem
        SE_Corrupcao s = Eu.GetSEMan().GetStatusEffect("Helheim_Corrupcao".GetStableHashCode()) as SE_Corrupcao;
        T.Ok(s != null, "status Corrupcao no HUD");
        if (s != null)
        {
            // The icon text is the bar rounded with no decimals, e.g. 10.4 shows "10%".
            T.Igual($"{Corrupcao.Corrupcao.Valor(Eu):0}%", s.GetIconText(), "icone mostra a porcentagem");
        }

        yield return Hora(0f); // meia-noite
        float taxa = Corrupcao.Corrupcao.Taxa(Eu, out string noite);
        T.Nota($"a noite sem tocha: {taxa:0.00}/s ({noite})");
        // At midnight the rate must equal CorrupcaoBase × CorrupcaoEscuro within 0.01.
        T.Ok(Mathf.Abs(taxa - Cfg.CorrupcaoBase.Value * Cfg.CorrupcaoEscuro.Value) < 0.01f,
            "a noite, sem luz, sobe 3x");
        yield return TelaTests.Print("corrupcao-1-noite");

        // Desce: dentro do Helheim, a barra baixa no acampamento. Fora do
        // Helheim, zera.
        yield return Hora(0.5f);
        // With the bar at 40, it must drop by more than 5 within 4 s at the camp.
        Corrupcao.Corrupcao.Define(Eu, 40f);
        yield return Vai(Rota.PontoDoTier(9));
        float antes = Corrupcao.Corrupcao.Valor(Eu);
        yield return T.Espera(4f);
        T.Ok(Corrupcao.Corrupcao.Valor(Eu) < antes - 5f, $"no acampamento desce rapido ({antes:0} -> {Corrupcao.Corrupcao.Valor(Eu):0})");

        // A low start of 4 lets the bar reach zero within the 10 s wait outside the Helheim.
        Corrupcao.Corrupcao.Define(Eu, 4f);
        yield return Vai(Rota.Templo());
        yield return T.EsperaAte(() => Corrupcao.Corrupcao.Valor(Eu) <= 0f, 10f, "fora do Helheim a barra zera");
        yield return T.Espera(1.5f);
        T.Ok(Eu.GetSEMan().GetStatusEffect("Helheim_Corrupcao".GetStableHashCode()) == null,
            "status some fora do Helheim com a barra zerada");
        EnvMan.instance.m_debugTimeOfDay = false;
    }

    // Estágios: a barra em 60, 80 e 100 — regeneração a partir de 50, vida
    // máxima a partir de 75, vinheta a partir de 25, perda de vida em 100.
    private static IEnumerator Estagios()
    {
        if (Eu == null)
        {
            T.Ok(false, "personagem");
            yield break;
        }

        yield return Vai(MeioDoTier9());
        yield return Hora(0.5f);
        // God mode is turned off so the health loss at 100 can register.
        Eu.SetGodMode(false);
        // Baseline maximum health, read before any stage is set.
        float vidaCheia = Eu.GetMaxHealth();

        Corrupcao.Corrupcao.Define(Eu, 60f);
        yield return T.Espera(2.5f);
        SE_Corrupcao s = Eu.GetSEMan().GetStatusEffect("Helheim_Corrupcao".GetStableHashCode()) as SE_Corrupcao;
        // At 60 both stamina and eitr regeneration multipliers must be 0.75.
        T.Ok(s != null && Mathf.Approximately(s.m_staminaRegenMultiplier, 0.75f) &&
             Mathf.Approximately(s.m_eitrRegenMultiplier, 0.75f), "50+: -25% de regeneracao de stamina e eitr");
        T.Ok(Vinheta.Alfa > 0.2f, $"vinheta na tela ({Vinheta.Alfa:0.00})");

        Corrupcao.Corrupcao.Define(Eu, 80f);
        // Waits until maximum health drops below 90% of the baseline, e.g. 200 to under 180.
        yield return T.EsperaAte(() => Eu.GetMaxHealth() < vidaCheia * 0.9f, 8f, "75+: vida maxima cai");
        T.Nota($"vida maxima: {vidaCheia:0} -> {Eu.GetMaxHealth():0}");
        yield return TelaTests.Print("corrupcao-2-estagio3");

        Corrupcao.Corrupcao.Define(Eu, 100f);
        // Health is refilled so the loss at 100 is measured from full.
        Eu.SetHealth(Eu.GetMaxHealth());
        float vida0 = Eu.GetHealth();
        yield return T.Espera(3.5f);
        T.Ok(Eu.GetHealth() < vida0 - 0.5f, $"100: consumido, perde vida ({vida0:0} -> {Eu.GetHealth():0})");

        // Baixa a barra: a vida máxima volta ao normal no próximo tick
        Corrupcao.Corrupcao.Define(Eu, 0f);
        // Maximum health must come back to within 0.5 of the baseline.
        yield return T.EsperaAte(() => Eu.GetMaxHealth() >= vidaCheia - 0.5f, 8f, "vida maxima volta quando a barra cai");
        Eu.SetHealth(Eu.GetMaxHealth());
        EnvMan.instance.m_debugTimeOfDay = false;
    }

    // Um golpe de corrompido soma à barra.
    private static IEnumerator Golpe()
    {
        if (Eu == null)
        {
            T.Ok(false, "personagem");
            yield break;
        }

        yield return Vai(MeioDoTier9());
        yield return Hora(0.5f);
        GameObject prefab = ZNetScene.instance.GetPrefab("Helheim_Carnical");
        // The Carnical is spawned 6 m ahead; its BaseAI, if present, is disabled before the hit.
        GameObject go = UnityEngine.Object.Instantiate(prefab, Eu.transform.position + Eu.transform.forward * 6f, Quaternion.identity);
        BaseAI ai = go.GetComponent<BaseAI>();
        if (ai != null)
        {
            ai.enabled = false;
        }

        yield return T.Espera(1f);
        Corrupcao.Corrupcao.Define(Eu, 10f);
        // A 1-point slash hit carries the spawned creature as attacker.
        HitData hit = new HitData();
        hit.m_damage.m_slash = 1f;
        hit.m_point = Eu.GetCenterPoint();
        hit.SetAttacker(go.GetComponent<Character>());
        Eu.Damage(hit);
        yield return T.Espera(1f);
        // The bar must reach at least 10 + CorrupcaoGolpe - 0.5, e.g. a value of 5 needs 14.5.
        T.Ok(Corrupcao.Corrupcao.Valor(Eu) >= 10f + Cfg.CorrupcaoGolpe.Value - 0.5f,
            $"golpe de corrompido soma {Cfg.CorrupcaoGolpe.Value} ({Corrupcao.Corrupcao.Valor(Eu):0.0})");

        // Ownership is claimed before ZNetScene destroys the spawned creature.
        go.GetComponent<ZNetView>().ClaimOwnership();
        ZNetScene.instance.Destroy(go);
        Corrupcao.Corrupcao.Define(Eu, 0f);
        EnvMan.instance.m_debugTimeOfDay = false;
    }
}
