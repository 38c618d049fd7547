using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaNia.Abertura;

// Os objetos do mod: cada um leva no zdo o seu tipo (chave "helheim_obj") e só nasce se ainda não
// houver um do mesmo tipo perto do lugar previsto.
internal static class Objetos
{
    // O portal do templo nasce a 21 m do centro do templo.
    private const float DistanciaDoPortal = 21f;

    // Escolhe, entre 12 direções em volta do centro, a que tem menos objetos perto, e grava a posição do portal.
    internal static void EscolhePosicaoDoPortal(Vector3 centro)
    {
        // Once a temple portal position is stored it always wins, so the portal is never moved by
        // a later call.
        if (Chaves.PortalDoTemplo(out _, out _)) { return; } // posição gravada vale; não movemos uma vez posto

        // A portal found within 45 m but with no stored position is adopted, so a second temple
        // portal is not placed next to it.
        ZDO existente = Acha(centro, TipoObjeto.PortalTemplo, raio: 45f);
        if (existente != null)
        {
            // Já existia sem posição gravada: adotamos a posição dele.
            Vector3 p = existente.GetPosition();
            Quaternion adotado = existente.GetRotation();
            Chaves.GravaPortalDoTemplo(p, adotado.eulerAngles.y);
            Plugin.Log.LogInfo($"[Abertura] portal do templo ja existia em {existente.GetPosition():F1}: adotado.");
            return;
        }

        // The object search covers the centre's zone and the zones next to it, since
        // SimulationDistance(1, ...) reaches one zone out.
        List<ZDO> encontrados = new();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(centro), new SimulationDistance(1, 0, true), encontrados);

        // This fallback is only kept if every candidate is crowded by int.MaxValue objects or
        // more, which cannot happen, so the first direction (i = 0, straight ahead) wins ties
        // instead.
        Vector3 melhor = centro + Vector3.back * DistanciaDoPortal;
        int melhorOcupado = int.MaxValue;
        for (int i = 0; i < 12; i++)
        {
            // 12 steps of 30 degrees make a full circle. For example, i = 3 gives 90 degrees, a
            // point 21 m along +x.
            float angulo = i * 30f * Mathf.Deg2Rad;
            Vector3 cand = centro + new Vector3(Mathf.Sin(angulo), 0f, Mathf.Cos(angulo)) * DistanciaDoPortal;
            int ocupado = 0;
            foreach (ZDO z in encontrados)
            {
                if (z == null) { continue; }
                // Only horizontal distance counts, so objects on other floors or heights still
                // mark a spot as taken.
                if (Vector2.Distance(new Vector2(z.GetPosition().x, z.GetPosition().z),
                                     new Vector2(cand.x, cand.z)) < 7f) { ocupado++; }
            }
            // The strict "<" keeps the earliest direction when two have the same count.
            if (ocupado < melhorOcupado) { melhorOcupado = ocupado; melhor = cand; }
        }
        // The portal takes the centre's height; Protecao.Assenta later puts it on the ground.
        melhor.y = centro.y;

        // The portal faces back toward the centre. Height is zeroed so LookRotation gives a pure
        // yaw.
        Vector3 virado = centro - melhor; virado.y = 0f;
        Quaternion giro = Quaternion.LookRotation(virado);
        float grau = giro.eulerAngles.y;

        Chaves.GravaPortalDoTemplo(melhor, grau);
        Plugin.Log.LogInfo($"[Abertura] portal do templo em {melhor:F1} ({melhorOcupado} objeto(s) em volta).");
    }

    // A frente do acampamento, tirada da sua posição no anel.
    internal static Quaternion GiroDoAcampamento()
    {
        Vector2 centro = CysaNia.Mundo.Anel.CentroDoAcampamento();
        // The camp faces along its direction on the ring, turned 90 degrees. Atan2(x, y) measures
        // the angle from +y (world z) toward +x.
        float grau = Mathf.Atan2(centro.x, centro.y) * Mathf.Rad2Deg + 90f;
        return Quaternion.Euler(0f, grau, 0f);
    }

    // Onde fica cada coisa no acampamento.
    internal static Vector3 PortalDoAcampamento() => CysaNia.Mundo.Anel.Acampamento();
    /// <summary>
    /// Offsets are in camp space and turned by the camp's facing, so the layout keeps its shape
    /// wherever the camp sits on the ring.
    /// </summary>
    internal static Vector3 Fogueira() => CysaNia.Mundo.Anel.Acampamento() + GiroDoAcampamento() * new Vector3(-10f, 0f, 3f);
    internal static Vector3 Bau() => CysaNia.Mundo.Anel.Acampamento() + GiroDoAcampamento() * new Vector3(5f, 0f, 3f);
    internal static Vector3 Forja() => CysaNia.Mundo.Anel.Acampamento() + GiroDoAcampamento() * new Vector3(9f, 0f, -4f);
    internal static Vector3 Fornalha() => CysaNia.Mundo.Anel.Acampamento() + GiroDoAcampamento() * new Vector3(11f, 0f, 6f);

    // O nascer fora do portal de destino: 2,5 m à frente dele e um acima.
    internal static Vector3 Saida(Vector3 portal, Quaternion giro)
        => portal + giro * Vector3.forward * 2.5f + Vector3.up;

    /// <summary>
    /// This holds "type@uid" keys already logged, so repeated Garante calls log each existing
    /// object only once per session.
    /// </summary>
    private static readonly HashSet<string> _jaVisto = new();

    // O portal do templo só é garantido depois de ter posição gravada.
    internal static void GarantePortalDoTemplo()
    {
        // Until EscolhePosicaoDoPortal has stored a position, no temple portal is created.
        if (!Chaves.PortalDoTemplo(out Vector3 posicao, out Quaternion rotacao)) { return; }
        Garante("portal_stone", posicao, rotacao, TipoObjeto.PortalTemplo);
    }

    /// <summary>
    /// Each object here is created only if missing, so this is safe to call again and again.
    /// </summary>
    internal static void GaranteTudo()
    {
        GarantePortalDoTemplo();

        Quaternion giro = GiroDoAcampamento();

        Garante("portal_stone", PortalDoAcampamento(), giro, TipoObjeto.PortalAcampamento);
        Garante("fire_pit_iron", Fogueira(), giro, TipoObjeto.Fogueira);
        Garante("piece_chest_blackmetal", Bau(), giro * Quaternion.Euler(0f, 180f, 0f), TipoObjeto.Bau);
        Garante("Helheim_Forja", Forja(), giro * Quaternion.Euler(0f, -90f, 0f), TipoObjeto.Forja);
        Garante("Helheim_Fornalha", Fornalha(), giro * Quaternion.Euler(0f, -90f, 0f), TipoObjeto.Fornalha);
        Garante(CysaNia.Acampamento.Quadro.Prefab, CysaNia.Acampamento.Quadro.Onde(), CysaNia.Acampamento.Quadro.Giro(), TipoObjeto.QuadroDaExpedicao, 3f);

        // A cena do Rei: a pedra no acampamento, o trono na arena e os quatro braseiros ao redor.
        Garante("Helheim_PedraDoRei", CysaNia.Chefes.ReiSemOlhos.PedraDoRei(),
                giro * Quaternion.Euler(0f, 180f, 0f), TipoObjeto.PedraDoRei);
        Quaternion giroDoTrono = CysaNia.Chefes.ReiSemOlhos.GiroDoTrono();
        Garante("Helheim_TronoVazio", CysaNia.Mundo.Anel.Arena(),
                giroDoTrono, TipoObjeto.Trono);
        string braseiro = CysaNia.Chefes.ReiSemOlhos.PrefabBraseiro();
        for (int i = 0; i < 4; i++)
        {
            Garante(braseiro, CysaNia.Chefes.ReiSemOlhos.Braseiro(i), giroDoTrono, TipoObjeto.Braseiro, 4f);
        }

        // A mãe da ninhada: a pedra e, depois de derrotada, o portal no acampamento; o ovo e os sacos no ninho.
        Garante("Helheim_PedraDaMae", CysaNia.Chefes.MaeDaNinhada.PedraDaMae(),
                giro * Quaternion.Euler(0f, 180f, 0f), TipoObjeto.PedraDaMae);
        Quaternion giroDoNinho = CysaNia.Chefes.MaeDaNinhada.GiroDoNinho();
        Garante("Helheim_OvoPrimordial", CysaNia.Mundo.Anel.Ninho(), giroDoNinho, TipoObjeto.OvoPrimordial, 4f);
        for (int i = 0; i < 4; i++)
        {
            Garante("CreepProp_egg_hanging02", CysaNia.Chefes.MaeDaNinhada.Saco(i),
                    giroDoNinho * Quaternion.Euler(0f, i * 90f, 0f), TipoObjeto.EnfeiteDoNinho, 2f);
        }
        // Duas costelas ao lado do ninho.
        for (int i = 0; i < 2; i++)
        {
            Garante("Helheim_CostelaDoNinho", CysaNia.Chefes.MaeDaNinhada.Costela(i),
                    giroDoNinho * Quaternion.Euler(0f, i == 0 ? 90f : -90f, 0f), TipoObjeto.EnfeiteDoNinho, 3f);
        }

        // Outpost portals only appear once their boss is beaten. Beating a boss does not remove
        // portals already placed.
        if (CysaNia.Chefes.MaeDaNinhada.Derrotada)
        {
            Garante("portal_stone", CysaNia.Chefes.MaeDaNinhada.PortalDoPostoNoAcampamento(),
                    giro * Quaternion.Euler(0f, 180f, 0f), TipoObjeto.PortalPostoCamp10);
            Garante("portal_stone", CysaNia.Chefes.MaeDaNinhada.PortalDoPosto(),
                    giroDoNinho, TipoObjeto.PortalPosto10);
        }

        // O ferreiro. Mesma forma da mãe: a pedra e o portal do acampamento, a bigorna e os pilares no seu posto.
        Garante("Helheim_PedraDoForjador", CysaNia.Chefes.Forjador.PedraDoForjador(),
                giro * Quaternion.Euler(0f, 180f, 0f), TipoObjeto.PedraDoForjador);
        Quaternion giroDaForja = CysaNia.Chefes.Forjador.GiroDaForja();
        Garante("Helheim_BigornaPrimordial", CysaNia.Mundo.Anel.Forja(), giroDaForja, TipoObjeto.Bigorna, 4f);
        for (int i = 0; i < 4; i++)
        {
            Garante("Helheim_PilarDaForja", CysaNia.Chefes.Forjador.Pilar(i),
                    giroDaForja * Quaternion.Euler(0f, 45f + i * 90f, 0f), TipoObjeto.EnfeiteDaForja, 3f);
        }
        if (CysaNia.Chefes.Forjador.Derrotado)
        {
            Garante("portal_stone", CysaNia.Chefes.Forjador.PortalDoPostoNoAcampamento(),
                    giro * Quaternion.Euler(0f, 180f, 0f), TipoObjeto.PortalPostoCamp11);
            Garante("portal_stone", CysaNia.Chefes.Forjador.PortalDoPosto(),
                    giroDaForja, TipoObjeto.PortalPosto11);
        }

        // Hel. Mesma forma do ferreiro: a pedra e o portal do acampamento, o trono no seu posto.
        Garante("Helheim_PedraDeHel", CysaNia.Chefes.Hel.PedraDeHel(),
                giro * Quaternion.Euler(0f, 180f, 0f), TipoObjeto.PedraDeHel);
        Quaternion giroDoTronoDeHel = CysaNia.Chefes.Hel.GiroDoTrono();
        Garante("Helheim_TronoDeHel", CysaNia.Mundo.Anel.Trono(), giroDoTronoDeHel, TipoObjeto.TronoDeHel, 4f);
        for (int i = 0; i < 4; i++)
        {
            Garante("Helheim_OssadaDeHel", CysaNia.Chefes.Hel.Ossada(i),
                    giroDoTronoDeHel * Quaternion.Euler(0f, 225f + i * 90f, 0f), TipoObjeto.EnfeiteDoTrono, 4f);
        }
        if (CysaNia.Chefes.Hel.Derrotada)
        {
            Garante("portal_stone", CysaNia.Chefes.Hel.PortalDoPostoNoAcampamento(),
                    giro * Quaternion.Euler(0f, 180f, 0f), TipoObjeto.PortalPostoCamp12);
            Garante("portal_stone", CysaNia.Chefes.Hel.PortalDoPosto(),
                    giroDoTronoDeHel, TipoObjeto.PortalPosto12);
        }

        Garante(CysaNia.Acampamento.Moradores.PrefabMercador, CysaNia.Acampamento.Moradores.Mercador(),
                CysaNia.Acampamento.Moradores.Giro(CysaNia.Acampamento.Moradores.Mercador()), TipoObjeto.Mercador,
                extra: z => CysaNia.Acampamento.Moradores.Marca(z, "merchant"));
        Garante(CysaNia.Acampamento.Moradores.PrefabEmissario, CysaNia.Acampamento.Moradores.Emissario(),
                CysaNia.Acampamento.Moradores.Giro(CysaNia.Acampamento.Moradores.Emissario()), TipoObjeto.Emissario,
                extra: z => CysaNia.Acampamento.Moradores.Marca(z, "quests"));

        // O posto do Rei, depois de derrotado.
        if (CysaNia.Chefes.ReiSemOlhos.Derrotado)
        {
            Garante("portal_stone", CysaNia.Chefes.ReiSemOlhos.PortalDoPostoNoAcampamento(),
                    giro * Quaternion.Euler(0f, 180f, 0f), TipoObjeto.PortalPostoCamp9);
            Garante("portal_stone", CysaNia.Chefes.ReiSemOlhos.PortalDoPosto(),
                    giroDoTrono, TipoObjeto.PortalPosto9);
        }
    }

    // Devolve o objeto daquele tipo mais perto que `raio` do ponto, se houver.
    internal static ZDO Acha(Vector3 perto, TipoObjeto tipo, float raio = 12f)
    {
        // With no ZDO manager (not yet in a world) the result is "not found", so callers that then
        // create objects would also fail.
        if (ZDOMan.instance == null) { return null; }

        List<ZDO> encontrados = new();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(perto), new SimulationDistance(1, 0, true), encontrados);
        // The first match within range is returned, not the nearest. A duplicate of the same type
        // is ignored.
        foreach (ZDO z in encontrados)
        {
            if (z == null) { continue; }
            if (Marca.De(z) != tipo) { continue; }
            // The search radius is exclusive: an object exactly at `raio` does not count.
            if (Vector3.Distance(z.GetPosition(), perto) >= raio) { continue; }
            return z;
        }
        return null;
    }

    // Remove todos os objetos marcados em volta dos pontos conhecidos; devolve quantos.
    internal static int RemoveTudo()
    {
        // Only objects near the known points are found, within one zone of each point. Marked
        // objects elsewhere stay.
        int removidos = 0;
        List<Vector3> pontos = new List<Vector3> { PortalDoAcampamento() };
        if (Chaves.PortalDoTemplo(out Vector3 noTemplo, out _)) { pontos.Add(noTemplo); }
        if (Templo.Centro(out Vector3 centro)) { pontos.Add(centro); }
        pontos.Add(CysaNia.Mundo.Anel.Arena());
        pontos.Add(CysaNia.Mundo.Anel.Ninho());
        pontos.Add(CysaNia.Mundo.Anel.Forja());
        pontos.Add(CysaNia.Mundo.Anel.Trono());

        foreach (Vector3 ponto in pontos)
        {
            List<ZDO> encontrados = new();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(ponto), new SimulationDistance(1, 0, true), encontrados);
            foreach (ZDO z in encontrados)
            {
                if (z == null) { continue; }
                if (Marca.De(z) == TipoObjeto.Nenhum) { continue; }

                // A loaded object is destroyed through the scene while protection is lifted, so
                // the WearNTear/Remove patches do not block it.
                ZNetView nv = ZNetScene.instance.FindInstance(z);
                if (nv != null)
                {
                    // The try/finally turns protection back on even if Destroy throws.
                    Protecao.Liberado = true;
                    try { nv.ClaimOwnership(); ZNetScene.instance.Destroy(nv.gameObject); }
                    finally { Protecao.Liberado = false; }
                }
                else
                {
                    // An unloaded object has no view. Taking ownership first lets DestroyZDO act
                    // on it.
                    z.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(z);
                }
                removidos++;
            }
        }
        return removidos;
    }

    // Cria o objeto se não houver um do mesmo tipo perto. O `extra` acerta marcas, também em objetos que já existiam.
    private static void Garante(string prefab, Vector3 pos, Quaternion rot, TipoObjeto tipo, float raio = 12f,
        Action<ZDO> extra = null)
    {
        ZDO existente = Acha(pos, tipo, raio);
        if (existente != null)
        {
            // `extra` also runs on existing objects, so trader marks are reapplied on every pass.
            extra?.Invoke(existente);
            string visto = $"{tipo}@{existente.m_uid}";
            if (_jaVisto.Add(visto))
            {
                Plugin.Log.LogInfo($"[Abertura] {tipo} ja existe em {existente.GetPosition():F1} ({existente.m_uid}).");
            }

            // O portal do templo que está a mais de 1 m da posição gravada passa a valer onde está.
            if (tipo == TipoObjeto.PortalTemplo
                && Vector2.Distance(new Vector2(existente.GetPosition().x, existente.GetPosition().z),
                                    new Vector2(pos.x, pos.z)) > 1f)
            {
                // If a temple portal has moved more than 1 m, its real place overwrites the stored
                // one, so the link destination follows the portal.
                Chaves.GravaPortalDoTemplo(existente.GetPosition(), existente.GetRotation().eulerAngles.y);
            }
            return;
        }

        GameObject prefabObj = ZNetScene.instance?.GetPrefab(prefab);
        ZNetView nvPrefab = prefabObj != null ? prefabObj.GetComponent<ZNetView>() : null;
        // An unknown prefab is skipped with a warning and not retried as an error, so it is logged
        // again on every pass.
        if (nvPrefab == null) { Plugin.Log.LogWarning($"[Abertura] prefab '{prefab}' nao existe."); return; }

        // The ZDO is built by hand from the prefab's settings, so it exists without spawning the
        // object. The game instantiates it when the zone loads.
        int hash = prefab.GetStableHashCode();
        ZDO novo = ZDOMan.instance.CreateNewZDO(pos, hash);
        novo.SetPrefab(hash);
        novo.SetPosition(pos);
        novo.SetRotation(rot);
        novo.SetType(nvPrefab.m_type);
        novo.SetDistant(nvPrefab.m_distant);
        // The object is persistent so it is saved with the world. "helheim_obj" is the mark that
        // Acha, Marca and the protection patches read.
        novo.Persistent = true;
        novo.Set(Marca.Chave, (int)tipo);
        extra?.Invoke(novo);

        // Fire objects start with full fuel, or 10 if the prefab has no Fireplace.
        if (tipo is TipoObjeto.Fogueira or TipoObjeto.Braseiro)
        {
            Fireplace fp = prefabObj.GetComponent<Fireplace>();
            novo.Set(ZDOVars.s_fuel, fp != null ? fp.m_maxFuel : 10f);
        }

        Plugin.Log.LogInfo($"[Abertura] {tipo} criado em {pos:F1}.");
    }
}
