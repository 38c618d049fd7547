/*
 * Registers two in-game tests under the "helheim" group and runs them as coroutines against the
 * live world. The boss test first clears saved creatures near the throne with LimpaZdos and resets
 * keys, inventory, placed objects and time of day. It then walks through the throne with and
 * without seals, the couple's awakening, the health thresholds, the victory key, the trophies, the
 * outpost portals and the guardian power at the stone. The corpse test spawns ragdoll prefabs near
 * the throne, checks which ones are removed and which remain, then measures frame rate while
 * creatures hunt. Small helpers find, count and kill characters by prefab name, and aim the
 * screenshot camera through fields shared with RetratoTests.
 */
using System.Collections;
using System.Collections.Generic;
using CysaNia.Abertura;
using CysaNia.Acampamento;
using CysaNia.Chefes;
using CysaNia.Corrupcao;
using CysaNia.Itens;
using CysaNia.Mundo;
using UnityEngine;

namespace CysaNia.Testing;

/// <summary>
/// Hel: o Trono no Coração, os selos, o casal, a fúria, o posto avançado e o poder.
/// </summary>
internal static class HelTests
{
    private const string G = "helheim";

    internal static void Registrar()
    {
        T.Registrar(G, "hel: trono, casal, chamado dos mortos, furia, vitoria, posto e poder", Luta);
        T.Registrar(G, "corpos velhos em Helheim sao finalizados na carga (o congelamento do Trono)", CorposVelhos);
    }

    /// <summary>
    /// Read fresh on every access, so it is null until the local character exists; each test waits
    /// for or checks the player before using it.
    /// </summary>
    private static Player Eu => Player.m_localPlayer;

    /// <summary>
    /// Awaits the travel in T.Vai, then adds a fixed one-second pause before the caller continues.
    /// </summary>
    private static IEnumerator Vai(Vector3 p)
    {
        yield return T.Vai(p);
        yield return T.Espera(1f);
    }

    /// <summary>
    /// Returns the first living character whose prefab name matches exactly, or null. When several
    /// match, the enumeration order of GetAllCharacters decides which one.
    /// </summary>
    private static Character Um(string prefab)
    {
        foreach (Character c in Character.GetAllCharacters())
            if (c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == prefab)
                return c;
        return null;
    }

    /// <summary>
    /// Uses the same filter as Um, so dead characters and nulls are never counted.
    /// </summary>
    private static int Conta(string prefab)
    {
        int n = 0;
        foreach (Character c in Character.GetAllCharacters())
            if (c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == prefab)
                n++;
        return n;
    }

    /// <summary>
    /// The camera fields are set before the 1.2 s wait so the captured frame shows the new view.
    /// Only CamPos is reset to null afterwards; CamAlvo keeps the last target.
    /// </summary>
    private static IEnumerator Foto(string nome, Vector3 alvo, Vector3 de)
    {
        RetratoTests.CamPos = de;
        RetratoTests.CamAlvo = alvo;
        yield return T.Espera(1.2f);
        yield return TelaTests.Print(nome);
        RetratoTests.CamPos = null;
    }

    /// <summary>
    /// Deals one hit of 1e9 damage at the character's center, with the local player as attacker.
    /// </summary>
    private static void Mata(Character c)
    {
        HitData h = new HitData();
        h.m_damage.m_damage = 1e9f;
        h.m_point = c.GetCenterPoint();
        h.SetAttacker(Eu);
        c.Damage(h);
    }

    /// <summary>
    /// A cada dois segundos, uma linha só: fps, instâncias no mapa e os seis prefabs mais numerosos,
    /// para saber a carga sem lupa. Rodar por alguns minutos, enquanto se anda.
    /// </summary>
    private static IEnumerator Pulso(float segundos)
    {
        float fim = Time.realtimeSinceStartup + segundos;
        int quadros = Time.frameCount;
        float t = Time.realtimeSinceStartup;
        while (Time.realtimeSinceStartup < fim)
        {
            yield return new WaitForSecondsRealtime(2f);
            float agora = Time.realtimeSinceStartup;
            // Frames since the previous sample divided by elapsed real seconds; for example, 120
            // frames over 2.0 s gives 60.0. The 0.01 floor keeps the divisor above zero.
            float fps = (Time.frameCount - quadros) / Mathf.Max(0.01f, agora - t);
            quadros = Time.frameCount;
            t = agora;

            Dictionary<string, int> conta = new Dictionary<string, int>();
            foreach (ZNetView z in ZNetScene.instance.m_instances.Values)
            {
                if (z == null)
                    continue;
                string p = Utils.GetPrefabName(z.gameObject);
                // For a prefab not yet seen, TryGetValue leaves n at 0, so the first entry is
                // stored as 1.
                conta.TryGetValue(p, out int n);
                conta[p] = n + 1;
            }
            List<KeyValuePair<string, int>> lista = new List<KeyValuePair<string, int>>(conta);
            // Sorts in descending order of count, so the most numerous prefabs come first.
            lista.Sort((a, b) => b.Value.CompareTo(a.Value));
            Plugin.Log.LogInfo($"[Pulso] fps {fps:0.0} | instancias {ZNetScene.instance.m_instances.Count} | "
                + $"criaturas {Character.GetAllCharacters().Count} | mem {System.GC.GetTotalMemory(false) / 1048576L} MB | "
                + string.Join(", ", lista.GetRange(0, Mathf.Min(6, lista.Count))
                    .ConvertAll(k => $"{k.Key} {k.Value}")));
        }
    }

    private static IEnumerator CorposVelhos()
    {
        yield return T.PersonagemPronto();
        Eu.SetGodMode(true);
        // Stands 10 and 32 units from the throne, given by Hel.NoTrono, raised 2 units so the
        // player lands above the ground.
        yield return Vai(Hel.NoTrono(10f, 32f) + Vector3.up * 2f);
        Vector3 onde = Eu.transform.position + Eu.transform.forward * 12f;
        onde.y = ZoneSystem.instance.GetGroundHeight(onde) + 1f;
        GameObject pf = ZNetScene.instance.GetPrefab("fx_Fader_Ragdoll");
        if (pf == null)
        {
            T.Ok(false, "fx_Fader_Ragdoll existe");
            yield break;
        }
        // Takes a snapshot of the counter so the check below requires an increase rather than a
        // fixed total.
        int antes = Corpos.Finalizados;

        // Sem marca: um corpo parado de Helheim.
        GameObject velho = Object.Instantiate(pf, onde, Quaternion.identity);
        // Two frame yields let the spawned object run its first updates before the timed wait
        // begins.
        yield return null;
        yield return null;
        yield return T.EsperaAte(() => velho == null, 3f, "corpo velho finalizado");
        T.Ok(velho == null && Corpos.Finalizados > antes,
            "corpo sem marca em Helheim finalizado na carga");

        // Com marca: esse tem que aguentar o fim da vida dele.
        GameObject novo = Object.Instantiate(pf, onde + Vector3.right * 8f, Quaternion.identity);
        Ragdoll r = novo.GetComponent<Ragdoll>();
        // This ragdoll receives a Setup call and the first one does not; the test expects only
        // this one to survive 2 s.
        r.Setup(Vector3.zero, 0f, 0f, 0f, null, 1, false);
        yield return T.Espera(2f);
        T.Ok(novo != null, "corpo novo (com marca) continua ate o fim da vida dele");
        if (novo != null)
        {
            // Ownership is claimed before ZNetScene.Destroy, the same order used by every other
            // cleanup in these tests.
            novo.GetComponent<ZNetView>().ClaimOwnership();
            ZNetScene.instance.Destroy(novo);
        }

        int q0 = Time.frameCount;
        float t0 = Time.realtimeSinceStartup;
        for (int i = 0; i < 3; i++)
        {
            GameObject pre = ZNetScene.instance.GetPrefab("Helheim_Condenado");
            // Three hunters are placed 6, 9 and 12 units to the right and 10 units ahead, each set
            // 0.5 units above ground height.
            Vector3 v = Eu.transform.position + Eu.transform.right * (6f + 3f * i) + Eu.transform.forward * 10f;
            v.y = ZoneSystem.instance.GetGroundHeight(v) + 0.5f;
            GameObject condenado = Object.Instantiate(pre, v, Quaternion.identity);
            condenado.GetComponent<MonsterAI>()?.SetHuntPlayer(true);
        }
        yield return new WaitForSecondsRealtime(6f);
        // Frames counted across the 6 real seconds while the hunters are active; the check
        // requires more than 20 fps.
        float fpsComCriaturas = (Time.frameCount - q0) / Mathf.Max(0.01f, Time.realtimeSinceStartup - t0);
        T.Ok(fpsComCriaturas > 20f, $"Trono com criaturas caçando segue rodando ({fpsComCriaturas:0} fps)");

        LimpaZdos(Anel.Trono(), 250f, "Helheim_Condenado");
        Eu.SetGodMode(false);
    }

    /// <summary>
    /// Removes every stored ZDO whose prefab hash is listed and whose position lies within raio of
    /// centro. Distance is measured on the XZ plane only, so height is ignored. Returns the number
    /// found, whichever removal path each match takes.
    /// </summary>
    internal static int LimpaZdos(Vector3 centro, float raio, params string[] prefabs)
    {
        HashSet<int> hashes = new HashSet<int>();
        foreach (string prefab in prefabs)
            hashes.Add(StringExtensionMethods.GetStableHashCode(prefab));

        // Matches are gathered first and destroyed in a second loop, so no destroy call runs while
        // m_objectsByID is being enumerated.
        List<ZDO> achados = new List<ZDO>();
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
        {
            if (zdo == null || !hashes.Contains(zdo.GetPrefab()))
                continue;
            Vector3 pos = zdo.GetPosition();
            if (Vector2.Distance(new Vector2(pos.x, pos.z), new Vector2(centro.x, centro.z)) <= raio)
                achados.Add(zdo);
        }

        foreach (ZDO zdo in achados)
        {
            // A loaded, valid instance is claimed and destroyed through ZNetScene. Otherwise this
            // session takes ownership of the bare ZDO and destroys it directly.
            ZNetView instancia = ZNetScene.instance.FindInstance(zdo);
            if (instancia != null)
            {
                if (instancia.IsValid())
                {
                    instancia.ClaimOwnership();
                    ZNetScene.instance.Destroy(instancia.gameObject);
                    continue;
                }
            }
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }
        return achados.Count;
    }

    private static IEnumerator Luta()
    {
        // Waits up to 60 s for a living local player with no pending _RequestRespawn invoke.
        yield return T.EsperaAte(() => Player.m_localPlayer != null && !Player.m_localPlayer.IsDead() &&
                                       Game.instance != null && !Game.instance.IsInvoking("_RequestRespawn"),
            60f, "personagem vivo");
        if (Eu == null)
        {
            T.Ok(false, "personagem");
            yield break;
        }

        Eu.SetGodMode(true);
        // Clears eight creature prefabs within 250 units of the throne, so the later Um and Conta
        // lookups only see what this run spawns.
        int salvas = LimpaZdos(Anel.Trono(), 250f, "Helheim_Hel", "Helheim_Nidhogg", "Helheim_Condenado",
            "Helheim_Alma", "Helheim_Contorcido", "Helheim_Lodo", "Helheim_Valquiria", "Helheim_Eco");
        T.Nota($"{salvas} criatura(s) salvas perto do trono tiradas antes da luta");
        RetratoTests.LimpaChefe("Helheim_Hel");
        RetratoTests.LimpaChefe("Helheim_Nidhogg");
        // Clears the victory key so that the wait near the end can only pass if the key is set
        // again.
        Chaves.Desliga("helheim_hel_derrotada");
        Eu.UnequipAllItems();
        Eu.GetInventory().RemoveAll();
        Objetos.RemoveTudo();
        Templo.Abre();
        // Freezes the debug time of day at 0.5; each exit after this point turns m_debugTimeOfDay
        // off again.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;

        yield return Vai(Hel.NoTrono(10f, 32f) + Vector3.up * 2f);
        Raid.Recolhe(Anel.Trono(), 140f);
        yield return T.EsperaAte(() => Object.FindObjectsByType<TronoDeHel>(FindObjectsSortMode.None).Length != 0,
            25f, "Trono de Hel no Coracao");
        yield return Foto("hel-1-trono", Anel.Trono() + Vector3.up * 3f, Hel.NoTrono(12f, 34f) + Vector3.up * 10f);

        TronoDeHel[] tronos = Object.FindObjectsByType<TronoDeHel>(FindObjectsSortMode.None);
        if (tronos.Length == 0)
        {
            Eu.SetGodMode(false);
            EnvMan.instance.m_debugTimeOfDay = false;
            yield break;
        }
        TronoDeHel trono = tronos[0];

        // Sem selos, nada acontece; com três, o casal desperta.
        T.Ok(trono.Interact(Eu, false, false) && Um("Helheim_Hel") == null, "sem selos, o trono nao chama ninguem");
        Eu.GetInventory().AddItem("Helheim_SeloDeHel", 3, 1, 0, 0L, "", false, false);
        trono.Interact(Eu, false, false);
        yield return T.EsperaAte(() => Um("Helheim_Hel") != null && Um("Helheim_Nidhogg") != null,
            10f, "Hel e Nidhogg despertam juntos");

        Character hel = Um("Helheim_Hel");
        Character dragao = Um("Helheim_Nidhogg");
        if (hel == null || dragao == null)
        {
            Eu.SetGodMode(false);
            EnvMan.instance.m_debugTimeOfDay = false;
            yield break;
        }
        // Both AIs are disabled so the bosses stay in place for the photos and the health-bar
        // positions.
        hel.GetComponent<BaseAI>().enabled = false;
        dragao.GetComponent<BaseAI>().enabled = false;

        T.Nota($"Hel: vida {hel.GetMaxHealth():0}; Nidhogg: vida {dragao.GetMaxHealth():0}");
        T.Ok(hel.IsBoss() && dragao.IsBoss(), "os dois sao chefes");
        // An empty m_defeatSetGlobalKey on both bosses is required.
        T.Ok(hel.m_defeatSetGlobalKey == "" && dragao.m_defeatSetGlobalKey == "",
            "matar o casal nao marca os chefes do jogo");
        T.Igual(0, Eu.GetInventory().CountItems("Selo de Hel", -1, true), "os 3 selos foram consumidos");
        yield return T.Espera(2.5f);

        Vector3 hp = hel.transform.position;
        Vector3 hf = hel.transform.forward;
        Vector3 hd = hel.transform.right;
        // The camera sits 16 units ahead of Hel, 4 to her right and 7 up, aimed 5 units above her
        // position.
        yield return Foto("hel-2-hel", hp + Vector3.up * 5f, hp + hf * 16f + hd * 4f + Vector3.up * 7f);
        Vector3 dp = dragao.transform.position;
        Vector3 df = dragao.transform.forward;
        yield return Foto("hel-3-nidhogg", dp + Vector3.up * 4f,
            dp + df * 16f + dragao.transform.right * 5f + Vector3.up * 7f);
        // Aims at the midpoint between the two bosses, 26 units along Hel's forward direction and
        // 12 units up.
        yield return Foto("hel-4-casal", (hp + dp) * 0.5f + Vector3.up * 4f,
            (hp + dp) * 0.5f + hf * 26f + Vector3.up * 12f);

        // As barras dos dois chefes não podem ficar uma sobre a outra.
        List<float> barras = new List<float>();
        // Only active bars of boss characters are compared; they must be more than 30 units apart
        // vertically.
        foreach (KeyValuePair<Character, EnemyHud.HudData> k in EnemyHud.instance.m_huds)
        {
            if (k.Key == null || !k.Key.IsBoss())
                continue;
            if (k.Value != null && k.Value.m_gui != null && k.Value.m_gui.activeSelf)
            {
                RectTransform rt = k.Value.m_gui.transform as RectTransform;
                if (rt != null)
                    barras.Add(rt.anchoredPosition.y);
            }
        }
        T.Nota("barras de chefe: " + string.Join(", ", barras.ConvertAll(y => y.ToString("0"))));
        // Passes only with exactly two active boss bars whose heights differ by more than 30.
        T.Ok(barras.Count == 2 && Mathf.Abs(barras[0] - barras[1]) > 30f, "as duas barras de chefe uma embaixo da outra");
        yield return Foto("hel-5-hel-perto", hp + Vector3.up * 7f, hp + hf * 8f + Vector3.up * 7.5f);

        int condenados0 = Conta("Helheim_Condenado");
        // Drops Hel to 60% of her maximum health and expects at least three more Condenado within
        // 6 s.
        hel.SetHealth(hel.GetMaxHealth() * 0.6f);
        yield return T.EsperaAte(() => Conta("Helheim_Condenado") >= condenados0 + 3, 6f, "66%: Hel chama os mortos");
        Raid.Recolhe(Anel.Trono(), 140f);

        // Nidhogg is put at 50% before Hel dies. The fury check then needs at least 70%; with a
        // maximum of 10000, health must climb from 5000 to 7000 or more.
        dragao.SetHealth(dragao.GetMaxHealth() * 0.5f);
        Mata(hel);
        yield return T.EsperaAte(() => dragao.GetComponent<LutaDeHel>().EmFuria, 6f,
            "Nidhogg se enfurece com a queda de Hel");
        T.Ok(dragao.GetHealth() >= dragao.GetMaxHealth() * 0.7f,
            $"a furia cura Nidhogg ({dragao.GetHealth() / dragao.GetMaxHealth():P0})");
        T.Ok(!Chaves.Tem("helheim_hel_derrotada"), "com Nidhogg vivo, o Coracao ainda nao foi vencido");
        yield return Foto("hel-6-furia", dragao.transform.position + Vector3.up * 4f,
            dragao.transform.position + dragao.transform.forward * 16f + Vector3.up * 8f);

        Mata(dragao);
        T.Nota("passo: Nidhogg golpeado");
        yield return T.EsperaAte(() => Chaves.Tem("helheim_hel_derrotada"), 10f, "o casal caiu: Helheim vencido");
        T.Nota("passo: vitoria vista");
        // After victory, Progresso.Fronteira must report tier 12.
        T.Igual(12, Progresso.Fronteira(), "fronteira no ultimo tier");
        T.Nota("passo: fronteira conferida");

        // Polls every ItemDrop in the scene for up to 30 s until both trophy prefabs are found.
        yield return T.EsperaAte(() =>
        {
            bool trofeuHel = false;
            bool trofeuNidhogg = false;
            foreach (ItemDrop item in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                string nome = Utils.GetPrefabName(item.gameObject);
                if (nome == "Helheim_TrofeuHel")
                    trofeuHel = true;
                if (nome == "Helheim_TrofeuNidhogg")
                    trofeuNidhogg = true;
            }
            return trofeuHel && trofeuNidhogg;
        }, 30f, "os dois trofeus no chao");

        // Posto avançado: um portal no Coração e outro no acampamento.
        yield return T.EsperaAte(() =>
                Objetos.Acha(Hel.PortalDoPosto(), TipoObjeto.PortalPosto12, 12f) != null &&
                Objetos.Acha(Hel.PortalDoPostoNoAcampamento(), TipoObjeto.PortalPostoCamp12, 12f) != null,
            10f, "posto avancado: portais criados");
        // The portal object may load after the placement record exists, so the test waits for a
        // TeleportWorld within 6 units.
        yield return T.EsperaAte(() => Perto<TeleportWorld>(Hel.PortalDoPosto(), 6f) != null, 15f,
            "portal do posto carregado");
        TeleportWorld portal = Perto<TeleportWorld>(Hel.PortalDoPosto(), 6f);
        if (portal != null)
        {
            // Waits first for teleporting to start and then to end, so it does not read the
            // position before the move.
            portal.Teleport(Eu);
            yield return T.EsperaAte(() => Eu.IsTeleporting(), 5f, "teleporte do posto comeca");
            yield return T.EsperaAte(() => !Eu.IsTeleporting(), 90f, "chega ao acampamento");
            yield return T.Espera(2f);
            T.Ok(Vector3.Distance(Eu.transform.position, Hel.PortalDoPostoNoAcampamento()) < 15f,
                "posto avancado leva ao acampamento");
        }

        // A Pedra de Hel: o troféu pendurado dá a Graça de Hel.
        yield return T.EsperaAte(() => Perto<ItemStand>(Hel.PedraDeHel(), 5f) != null, 15f, "Pedra de Hel carregada");
        ItemStand pedra = Perto<ItemStand>(Hel.PedraDeHel(), 5f);
        if (pedra != null)
        {
            // The trophy is added and then found again by drop prefab name, to get the ItemData
            // instance that UseItem expects.
            Eu.GetInventory().AddItem("Helheim_TrofeuHel", 1, 1, 0, 0L, "", false, false);
            ItemDrop.ItemData trofeu = Eu.GetInventory().GetAllItems()
                .Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Helheim_TrofeuHel");
            pedra.UseItem(Eu, trofeu);
            yield return T.EsperaAte(() => pedra.HaveAttachment(), 5f, "trofeu pendurado na Pedra de Hel");
            pedra.Interact(Eu, false, false);
            yield return T.EsperaAte(() => Eu.GetGuardianPowerName() == "GP_Helheim_GracaDeHel", 10f,
                "poder escolhido na Pedra de Hel");
            // A zero cooldown lets StartGuardianPower activate at once.
            Eu.m_guardianPowerCooldown = 0f;
            Eu.StartGuardianPower();
            yield return T.EsperaAte(() => Eu.GetSEMan().HaveStatusEffect(
                StringExtensionMethods.GetStableHashCode("GP_Helheim_GracaDeHel")), 6f, "Graca de Hel ativa");
            // Corruption set to 10 plus an attempted 20 must still read 10 within 0.1 while the
            // power is active.
            Corrupcao.Corrupcao.Define(Eu, 10f);
            Corrupcao.Corrupcao.Soma(Eu, 20f);
            T.Perto(10f, Corrupcao.Corrupcao.Valor(Eu), 0.1f, "com a Graca de Hel a Corrupcao nao sobe");
            yield return TelaTests.Print("hel-7-pedra");
            Eu.GetSEMan().RemoveStatusEffect(StringExtensionMethods.GetStableHashCode("GP_Helheim_GracaDeHel"), true);
            Corrupcao.Corrupcao.Define(Eu, 0f);
        }

        Eu.UnequipAllItems();
        Eu.GetInventory().RemoveAll();
        Eu.SetGodMode(false);
        EnvMan.instance.m_debugTimeOfDay = false;
    }

    /// <summary>
    /// Returns the component nearest to p that lies strictly within raio, or null when none does.
    /// Because menor starts at raio, anything at or beyond that distance is ignored.
    /// </summary>
    private static TComponente Perto<TComponente>(Vector3 p, float raio) where TComponente : Component
    {
        TComponente melhor = default(TComponente);
        float menor = raio;
        foreach (TComponente c in Object.FindObjectsByType<TComponente>(FindObjectsSortMode.None))
        {
            if (c != null && Vector3.Distance(c.transform.position, p) < menor)
            {
                menor = Vector3.Distance(c.transform.position, p);
                melhor = c;
            }
        }
        return melhor;
    }
}
