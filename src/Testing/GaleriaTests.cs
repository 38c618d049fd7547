/*
 * Runs in-game visual checks of the Ashlands creatures and the camp, logging findings and taking
 * screenshots. The two photo routines, Galeria and Pedras, turn on god mode, open the temple, fix
 * midday through EnvMan's debug clock and teleport to the tier-9 point. They then place the player
 * directly by moving the body. Galeria spawns each creature definition in front of the camera with
 * its AI off, shoots it twice and destroys it, then photographs the camp and the tiers. Calor and
 * Pedras log shader and material names to locate the heat distortion effect and compare nearby
 * rocks with Ashlands prefabs.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CysaNia.Testing;

/// <summary>As criaturas das Cinzas dentro do acampamento: dá para ver, tocar, medir.</summary>
internal static class GaleriaTests
{
    /// <summary>
    /// Hands the three coroutines to T.Registrar with the same first argument and a description for
    /// each.
    /// </summary>
    internal static void Registrar()
    {
        T.Registrar("galeria", "criaturas, tiers e acampamento", Galeria);
        T.Registrar("galeria", "calor: onde esta a distorcao de calor das Cinzas", Calor);
        T.Registrar("galeria", "pedras: o que esta em volta da galeria (shader e material) e as pedras das Cinzas", Pedras);
    }

    /// <summary>
    /// Null when there is no local player; the routines check this once at the start and then use
    /// the null-forgiving operator.
    /// </summary>
    private static Player? Eu => Player.m_localPlayer;

    /// <summary>
    /// Network teleport first, then waits up to 90 seconds for the player to exist and finish
    /// teleporting, plus 4 seconds so the surroundings settle before anything is measured.
    /// </summary>
    private static IEnumerator Vai(Vector3 p)
    {
        Viagem.Rota.Leva(Eu!, p);
        yield return T.EsperaAte(() => Eu! != null && !Eu!.IsTeleporting(), 90f, "fim do teleporte");
        yield return T.Espera(4f);
    }

    /// <summary>Poe o jogador no ponto, sem teleporte de rede.</summary>
    private static void Poe(Vector3 p)
    {
        // Sets both rigidbody and transform and zeroes velocity so earlier motion does not carry
        // the player off the spot; callers pass ground height plus 0.2 so the player does not
        // start inside terrain.
        Eu!.m_body.position = p; Eu!.m_body.velocity = Vector3.zero;
        Eu!.transform.position = p;
    }

    /// <summary>O que o jogo bota no ponto: areas de efeito (EffectArea) perto dele.</summary>
    private static string AreasPerto(Vector3 p, float raio)
    {
        List<string> achou = new List<string>();
        // Scans every EffectArea in the loaded scene and filters by straight-line distance, so the
        // cost does not depend on the radius.
        foreach (EffectArea area in UnityEngine.Object.FindObjectsByType<EffectArea>(FindObjectsSortMode.None))
        {
            float d = Vector3.Distance(area.transform.position, p);
            if (d > raio) continue;
            Collider? col = area.GetComponent<Collider>();
            // Collider parts print blank when the area has no collider; the bounds shown are
            // world-space X by Z.
            achou.Add($"{area.m_type} de '{area.transform.root.name}/{area.name}' a {d:0} m " +
                      $"({col?.GetType().Name}, limites {col?.bounds.size.x:0}x{col?.bounds.size.z:0})");
        }
        // Returns an empty string when no area lies within the radius.
        return string.Join("; ", achou);
    }

    /// <summary>Fixa a hora do dia pela fração da virada (0 noite, 0.5 meio-dia).</summary>
    private static IEnumerator Hora(float fracao)
    {
        // Keeps the clock pinned at the fraction; Pedras and Galeria switch m_debugTimeOfDay back
        // off at their end.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = fracao;
        // Gives lighting 3 seconds to catch up before a screenshot.
        yield return T.Espera(3f);
    }

    /// <summary>Para achar o efeito do shader de calor: lista, das partes de
    /// partícula (do jogo e de cada ambiente), nome do material e do shader.</summary>
    private static IEnumerator Calor()
    {
        // Keys are path strings, so a renderer reached twice is reported once; environment keys
        // carry an "env " prefix to separate them from prefab keys.
        HashSet<string> vistos = new HashSet<string>();
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            if (prefab == null) continue;
            // Inactive children are included; only renderers whose material passes EhCalor are
            // reported from prefabs.
            foreach (ParticleSystemRenderer r in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                if (EhCalor(r.sharedMaterial) && vistos.Add(prefab.name + "/" + r.name))
                    T.Nota($"prefab {prefab.name} / {r.name}: shader {r.sharedMaterial.shader.name}, material {r.sharedMaterial.name}");
        }
        // Environment particle systems are all listed, with matching ones flagged at the end of
        // the line.
        foreach (EnvSetup env in EnvMan.instance.m_environments)
        {
            if (env?.m_psystems == null) continue;
            foreach (GameObject go in env.m_psystems)
            {
                if (go == null) continue;
                foreach (ParticleSystemRenderer r in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    if (vistos.Add("env " + env.m_name + "/" + go.name + "/" + r.name))
                        T.Nota("ambiente " + env.m_name + " / " + go.name + " / " + r.name + ": shader " + r.sharedMaterial?.shader?.name + ", material " + r.sharedMaterial?.name + (EhCalor(r.sharedMaterial) ? "  <-- CALOR" : ""));
            }
        }
        // The count includes both prefab hits and every environment renderer.
        T.Nota($"achados: {vistos.Count}");
        yield break;
    }

    /// <summary>Shader/material com distorção/refracção/calor.</summary>
    internal static bool EhCalor(Material? m)
        => m != null && m.shader != null && (m.shader.name.ToLowerInvariant().Contains("distort")
            || m.shader.name.ToLowerInvariant().Contains("refract") || m.shader.name.ToLowerInvariant().Contains("heat")
            || m.name.ToLowerInvariant().Contains("distort") || m.name.ToLowerInvariant().Contains("heat"));

    /// <summary>O que o jogo bota em volta do acampamento: lista cada peça em volta
    /// com o shader e o material que usam, tira fotos e põe pedras das Cinzas
    /// numa fila para comparar.</summary>
    private static IEnumerator Pedras()
    {
        // Screenshots need a window and a local player, otherwise the routine stops after a note.
        if (!TelaTests.TemTela || Eu == null) { T.Nota("precisa do jogo com janela."); yield break; }
        Eu!.SetGodMode(true);
        if (!Abertura.Chaves.EstaAberto) Abertura.Templo.Abre();
        yield return Hora(0.5f); // meio-dia, para a foto ser clara
        yield return Vai(Viagem.Rota.PontoDoTier(9));
        // The player stands 40 m from the camp center along the camp's forward axis and faces that
        // same direction, away from the center.
        Vector3 centro = Mundo.Anel.Acampamento();
        Quaternion giro = Abertura.Objetos.GiroDoAcampamento();
        Vector3 olhar = giro * Vector3.forward;
        Vector3 posicao = centro + giro * new Vector3(0f, 0f, 40f);
        posicao.y = ZoneSystem.instance.GetGroundHeight(posicao) + 0.2f;
        Poe(posicao);
        Eu!.SetLookDir(olhar);
        yield return T.Espera(3f);

        // o que esta em volta, com shader e material
        HashSet<string> vistos = new HashSet<string>();
        // Each prefab within 30 m is reported once, creatures skipped; only the first
        // MeshRenderer's shared material is inspected.
        foreach (ZNetView v in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
        {
            if (v == null || v.GetComponent<Character>() != null) continue;
            float d = Vector3.Distance(v.transform.position, posicao);
            if (d > 30f) continue;
            string nome = Utils.GetPrefabName(v.gameObject);
            if (!vistos.Add(nome)) continue;
            MeshRenderer? m = v.GetComponentInChildren<MeshRenderer>();
            Material? mat = m != null ? m.sharedMaterial : null;
            string extras = "";
            if (mat != null)
                foreach (string p in new[] { "_EmissionMap", "_EmissiveTex", "_EmissionColor", "_GlowTex", "_LavaTex", "_MossTex", "_TriplanarTex" })
                    if (mat.HasProperty(p)) extras += p + " ";
            T.Nota($"{nome} a {d:0} m: shader {mat?.shader?.name}, material {mat?.name}, kw [{(mat != null ? string.Join(",", mat.shaderKeywords) : "")}] props [{extras}]");
        }

        // foto do chao e do redor
        yield return TelaTests.Print("pedras-1-galeria");

        // foto virada para a esquerda
        Eu!.SetLookDir(Quaternion.Euler(0, -35, 0) * olhar);
        yield return T.Espera(1f);
        yield return TelaTests.Print("pedras-2-esquerda");

        // pedras das Cinzas na frente da galeria, para comparar com as que o jogo poe
        string[] prefabsDasCinzas = { "Ashlands_rock1", "Ashlands_rock2", "AshlandsTree1", "Charredskull", "giant_skull", "Ashlands_Pillar4" };
        // Cross of up and forward gives the player's right, used to spread the row sideways.
        Vector3 lado = Vector3.Cross(Vector3.up, olhar);
        List<GameObject> feitos = new List<GameObject>();
        for (int k = 0; k < prefabsDasCinzas.Length; k++)
        {
            GameObject? prefab = ZNetScene.instance.GetPrefab(prefabsDasCinzas[k]);
            if (prefab == null) { T.Nota(prefabsDasCinzas[k] + " nao existe"); continue; }
            // Row sits 14 m ahead with 6 m spacing centered on the player: k = 0 lands 15 m left,
            // k = 5 lands 15 m right.
            Vector3 pos = posicao + olhar * 14f + lado * ((k - 2.5f) * 6f);
            pos.y = ZoneSystem.instance.GetGroundHeight(pos);
            // Each piece faces back toward the player.
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-olhar));
            feitos.Add(go);
            MeshRenderer? m = go.GetComponentInChildren<MeshRenderer>();
            Material? mat = m != null ? m.sharedMaterial : null;
            T.Nota($"fila {k + 1}: {prefabsDasCinzas[k]} shader {mat?.shader?.name} material {mat?.name} kw [{(mat != null ? string.Join(",", mat.shaderKeywords) : "")}]");
        }
        Eu!.SetLookDir(olhar);
        yield return T.Espera(2f);
        yield return TelaTests.Print("pedras-3-fila-das-cinzas");
        foreach (GameObject go in feitos)
            if (go != null) { ZNetView? zv = go.GetComponent<ZNetView>(); if (zv != null) { zv.ClaimOwnership(); ZNetScene.instance.Destroy(go); } else UnityEngine.Object.Destroy(go); }
        // Returns the day cycle to normal after the fixed midday.
        EnvMan.instance.m_debugTimeOfDay = false;
        Eu!.SetGodMode(false);
    }

    private static IEnumerator Galeria()
    {
        if (!TelaTests.TemTela || Eu == null) { T.Nota("galeria precisa do jogo com janela."); yield break; }
        Eu!.SetGodMode(true);
        // Ghost mode stays on for the whole gallery and is switched off at the end.
        Eu!.SetGhostMode(true);
        // Leftover test portals and placed objects are cleared before the temple opens, so photos
        // show a fresh camp.
        T.Nota($"portais de teste que sobraram, apagados: {AberturaTests.RemovePortaisDeTeste()}");
        Abertura.Objetos.RemoveTudo();
        Abertura.Templo.Abre();
        yield return T.Espera(3f);
        yield return Hora(0.5f);
        yield return Vai(Viagem.Rota.PontoDoTier(9));

        Vector3 centro = Mundo.Anel.Acampamento();
        Vector3 olhar = Abertura.Objetos.GiroDoAcampamento() * Vector3.forward;

        foreach (Criaturas.DefCriatura def in Criaturas.Criaturas.Defs)
        {
            GameObject? prefab = ZNetScene.instance.GetPrefab(def.Prefab);
            if (prefab == null) { T.Ok(false, def.Prefab); continue; }

            // fica parado perto de proposito: cada criatura cabe no quadro
            // (distancia com folga para criatura grande e escalada)
            float dist = 2.5f + 2.2f * def.Escala;
            // Same stage for every creature, 14 m ahead of the camp center, so each shot has the
            // same framing.
            Vector3 posicao = centro + Abertura.Objetos.GiroDoAcampamento() * new Vector3(0f, 0f, 14f);
            Eu!.m_visual.SetActive(false); // sem o corpo nas fotos
            posicao.y = ZoneSystem.instance.GetGroundHeight(posicao) + 0.2f;
            Poe(posicao);
            Eu!.SetLookDir(olhar);
            // a criatura diante do jogador
            Vector3 p = posicao + olhar * dist;
            p.y = ZoneSystem.instance.GetGroundHeight(p) + 0.3f;
            // Faces the player; its AI is disabled below so it stays in frame.
            GameObject? go = UnityEngine.Object.Instantiate(prefab, p, Quaternion.LookRotation(-olhar));
            if (go != null)
            {
                BaseAI? ia = go.GetComponent<BaseAI>();
                if (ia != null) ia.enabled = false; // não foge nem ataca durante a foto
            }
            yield return T.Espera(2.5f);
            // Compares by reference against the first definition, so the status and area report is
            // logged only once.
            if (def == Criaturas.Criaturas.Defs[0]) // só na primeira criatura: o que o jogo aplica no acampamento
            {
                List<string> efeitos = new List<string>();
                foreach (StatusEffect efeito in Eu!.GetSEMan().GetStatusEffects())
                    efeitos.Add(efeito.name + "/" + efeito.m_name);
                T.Nota($"status no acampamento: {string.Join(", ", efeitos)}; queimando={EffectArea.IsPointInsideArea(Eu!.transform.position, EffectArea.Type.Burning, 0f) != null}, " +
                    $"calor={EffectArea.IsPointInsideArea(Eu!.transform.position, EffectArea.Type.Heat, 0f) != null}, lava={ZoneSystem.instance.IsLava(Eu!.transform.position, false)}, ambiente={EnvMan.instance.GetCurrentEnvironment()?.m_name}, " +
                    $"a {Vector3.Distance(Eu!.transform.position, centro):0} m do portal");
                T.Nota("areas perto do acampamento: " + AreasPerto(centro, 60f));
            }
            // Aims from eye height 1.6 m to a point Escala metres above the creature's base,
            // falling back to the spawn point if instantiation failed.
            Eu!.SetLookDir(((go != null ? go.transform.position : p) + Vector3.up * def.Escala - (posicao + Vector3.up * 1.6f)).normalized);
            yield return T.Espera(0.5f);
            // File name drops the "Helheim_" prefix and is lowercased.
            yield return TelaTests.Print("galeria-" + def.Prefab.Replace("Helheim_", "").ToLowerInvariant());
            // outra foto do modelo com luz pontual acima, entre o jogador e a criatura
            GameObject lum = new GameObject("luz_galeria");
            Light luz = lum.AddComponent<Light>();
            // Light scales with the creature: Escala 1 gives range 12 m, placed 45% of the way to
            // the creature and 2 m up.
            luz.type = LightType.Point; luz.range = 12f * def.Escala; luz.intensity = 2.2f;
            luz.color = new Color(1f, 0.95f, 0.9f);
            lum.transform.position = Vector3.Lerp(posicao, go != null ? go.transform.position : p, 0.45f) + Vector3.up * (2f * def.Escala);
            yield return T.Espera(0.5f);
            yield return TelaTests.Print("galeria-" + def.Prefab.Replace("Helheim_", "").ToLowerInvariant() + "-modelo");
            // The light is destroyed each iteration so it never carries into the next creature's
            // shot.
            UnityEngine.Object.Destroy(lum);
            if (go != null)
            {
                // Claims ownership before the networked destroy, as in Pedras.
                go.GetComponent<ZNetView>().ClaimOwnership();
                ZNetScene.instance.Destroy(go);
            }
        }
        // Body hidden per creature is shown again for the camp shots.
        Eu!.m_visual.SetActive(true);

        // foto do acampamento, de fora
        Vector3 fora = centro + Abertura.Objetos.GiroDoAcampamento() * new Vector3(-10f, 0f, -12f);
        fora.y = ZoneSystem.instance.GetGroundHeight(fora) + 0.2f;
        Poe(fora);
        Eu!.SetLookDir((centro - fora).normalized);
        yield return T.Espera(2f);
        yield return TelaTests.Print("galeria-acampamento");

        // uma foto de dia no meio de cada tier
        foreach (int tier in new[] { 9, 10, 11, 12 })
        {
            // Midpoint of each tier's start and end is converted to a world point, then lifted 2 m
            // for the teleport.
            Vector3 ponto = Mundo.Anel.PontoNoMeio((Mundo.Anel.InicioDoTier(tier) + Mundo.Anel.FimDoTier(tier)) * 0.5f);
            yield return Vai(ponto + Vector3.up * 2f);
            // Time is set after arriving at each tier, before the shot.
            yield return Hora(0.5f);
            yield return TelaTests.Print($"galeria-tier{tier}-dia");
        }
        // e noite no primeiro tier
        yield return Vai(Viagem.Rota.PontoDoTier(9));
        // Fraction 0 is night, per Hora.
        yield return Hora(0f);
        yield return TelaTests.Print("galeria-tier9-noite");
        // Releases the fixed clock before leaving ghost and god mode.
        EnvMan.instance.m_debugTimeOfDay = false;

        Eu!.SetGhostMode(false);
        Eu!.SetGodMode(false);
    }
}
