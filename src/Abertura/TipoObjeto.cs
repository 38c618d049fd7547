/*
 * Lists the kinds of placed object as an enum whose members take implicit values counting up from
 * zero.
 */
namespace CysaNia.Abertura;

internal enum TipoObjeto
{
    /// <summary>
    /// Nenhum is 0, so a default TipoObjeto holds it; inserting a member mid-list renumbers every
    /// later one.
    /// </summary>
    Nenhum,
    PortalTemplo,
    PortalAcampamento,
    Fogueira,
    Bau,
    Forja,
    Fornalha,
    Trono,
    Braseiro,
    PedraDoRei,
    PortalPostoCamp9,
    PortalPosto9,
    Mercador,
    Emissario,
    OvoPrimordial,
    PedraDaMae,
    PortalPostoCamp10,
    PortalPosto10,
    EnfeiteDoNinho,
    Bigorna,
    PedraDoForjador,
    PortalPostoCamp11,
    PortalPosto11,
    EnfeiteDaForja,
    TronoDeHel,
    PedraDeHel,
    PortalPostoCamp12,
    PortalPosto12,
    EnfeiteDoTrono,
    QuadroDaExpedicao,
}
