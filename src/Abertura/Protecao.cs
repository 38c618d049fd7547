using UnityEngine;

namespace CysaNia.Abertura;

// Os objetos marcados do mod ficam onde foram colocados: não levam dano, não se gastam nem se desmontam.
internal static class Protecao
{
    // Liberado na hora de limpar (Objetos.RemoveTudo): enquanto vale, a proteção não atua.
    internal static bool Liberado;

    internal static bool DoHelheim(ZNetView nv)
    {
        // While Liberado is set, everything reads as unmarked, so the damage and removal blocks
        // let cleanup through.
        if (Liberado) { return false; }
        return Marca.De(nv) != TipoObjeto.Nenhum;
    }

    /// <summary>
    /// Helheim is everything more than 10500 m out on the ring's radius.
    /// </summary>
    internal static bool NoHelheim(Vector3 p) => CysaNia.Mundo.Anel.Raio(p.x, p.z) > CysaNia.Mundo.Anel.BordaDoJogo;

    // Para onde cada portal leva: o do templo ao acampamento, o do acampamento de volta ao templo, e os
    // dos postos entre o posto e o acampamento.
    internal static bool Destino(TipoObjeto lado, out Vector3 pos, out Quaternion rot)
    {
        if (lado == TipoObjeto.PortalTemplo)
        {
            rot = Objetos.GiroDoAcampamento();
            pos = Objetos.Saida(Objetos.PortalDoAcampamento(), rot);
            return true;
        }
        // The camp portal only has a destination once the temple portal position is stored.
        // Otherwise it falls through to false.
        if (lado == TipoObjeto.PortalAcampamento && Chaves.PortalDoTemplo(out Vector3 noTemplo, out rot))
        {
            pos = Objetos.Saida(noTemplo, rot);   // junto do portal do templo
            return true;
        }

        // Os dois do posto: do acampamento para o posto, e de volta ao acampamento.
        if (lado == TipoObjeto.PortalPostoCamp9) { rot = CysaNia.Chefes.ReiSemOlhos.GiroDoTrono() * Quaternion.Euler(0f, 180f, 0f); pos = Objetos.Saida(CysaNia.Chefes.ReiSemOlhos.PortalDoPosto(), rot); return true; }
        if (lado == TipoObjeto.PortalPosto9) { rot = Objetos.GiroDoAcampamento(); pos = Objetos.Saida(CysaNia.Chefes.ReiSemOlhos.PortalDoPostoNoAcampamento(), rot); return true; }

        if (lado == TipoObjeto.PortalPostoCamp10) { rot = CysaNia.Chefes.MaeDaNinhada.GiroDoNinho() * Quaternion.Euler(0f, 180f, 0f); pos = Objetos.Saida(CysaNia.Chefes.MaeDaNinhada.PortalDoPosto(), rot); return true; }
        if (lado == TipoObjeto.PortalPosto10) { rot = Objetos.GiroDoAcampamento(); pos = Objetos.Saida(CysaNia.Chefes.MaeDaNinhada.PortalDoPostoNoAcampamento(), rot); return true; }

        if (lado == TipoObjeto.PortalPostoCamp11) { rot = CysaNia.Chefes.Forjador.GiroDaForja() * Quaternion.Euler(0f, 180f, 0f); pos = Objetos.Saida(CysaNia.Chefes.Forjador.PortalDoPosto(), rot); return true; }
        if (lado == TipoObjeto.PortalPosto11) { rot = Objetos.GiroDoAcampamento(); pos = Objetos.Saida(CysaNia.Chefes.Forjador.PortalDoPostoNoAcampamento(), rot); return true; }

        if (lado == TipoObjeto.PortalPostoCamp12) { rot = CysaNia.Chefes.Hel.GiroDoTrono() * Quaternion.Euler(0f, 180f, 0f); pos = Objetos.Saida(CysaNia.Chefes.Hel.PortalDoPosto(), rot); return true; }
        if (lado == TipoObjeto.PortalPosto12) { rot = Objetos.GiroDoAcampamento(); pos = Objetos.Saida(CysaNia.Chefes.Hel.PortalDoPostoNoAcampamento(), rot); return true; }

        // An unknown type gives false, and the Teleport patch then refuses the jump.
        pos = Vector3.zero; rot = Quaternion.identity;
        return false;
    }

    /// <summary>
    /// These are names shown to the player on the portal's hover text.
    /// </summary>
    internal static string NomeDoDestino(TipoObjeto lado) => lado switch
    {
        TipoObjeto.PortalTemplo => "Helheim",
        TipoObjeto.PortalAcampamento => "o templo",
        TipoObjeto.PortalPostoCamp9 => "a arena do Rei Sem Olhos",
        TipoObjeto.PortalPosto9 => "o acampamento",
        TipoObjeto.PortalPostoCamp10 => "o Ninho da Mãe da Ninhada",
        TipoObjeto.PortalPosto10 => "o acampamento",
        TipoObjeto.PortalPostoCamp11 => "a Forja Caída",
        TipoObjeto.PortalPosto11 => "o acampamento",
        TipoObjeto.PortalPostoCamp12 => "o Trono de Hel",
        TipoObjeto.PortalPosto12 => "o acampamento",
        _ => "?",
    };

    // Estes objetos não passam pelo assentamento das peças construídas (Player.UpdatePlacement); aqui o
    // dono põe no chão o que ficou a mais de 0,2 m dele.
    internal static void Assenta(ZNetView nv)
    {
        // Only the owner moves the object, so clients do not fight over its position.
        if (nv == null || !nv.IsValid() || !nv.IsOwner() || ZoneSystem.instance == null) { return; }

        Transform t = nv.transform;
        if (!ZoneSystem.instance.GetGroundHeight(t.position, out float chao)) { return; }
        // Anything within 0.2 m of the ground is left alone, so small terrain differences do not
        // cause rewrites.
        if (Mathf.Abs(chao - t.position.y) < 0.2f) { return; }   // já está onde tem de estar

        t.position = new Vector3(t.position.x, chao, t.position.z);
        // The ZDO must be updated too, or the object would load back at the old height.
        nv.GetZDO().SetPosition(t.position);   // para voltar do disco no sítio certo (e para os clientes)
    }
}
