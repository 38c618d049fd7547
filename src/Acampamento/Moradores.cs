using HarmonyLib;
using UnityEngine;

namespace CysaNia.Acampamento
{
    // Os moradores do acampamento de Helheim: o Mercador da Expedição
    // (dono do catálogo de Loja.cs) e a Emissária da Expedição.
    internal static class Moradores
    {
        internal const int Tier = 9;
        internal const string PrefabMercador = "Haldor";
        internal const string PrefabEmissario = "Hildir";

        internal const string NomeMercador = "Mercador da Expedição";
        internal const string NomeEmissario = "Emissária da Expedição";

        // à frente do acampamento, um de cada lado
        internal static Vector3 Mercador()
        {
            // Positions are in camp space: turned with the camp, 3.5 to each side and 10 in front.
            return CysaNia.Mundo.Anel.Acampamento()
                 + CysaNia.Abertura.Objetos.GiroDoAcampamento() * new Vector3(-3.5f, 0f, 10f);
        }

        internal static Vector3 Emissario()
        {
            return CysaNia.Mundo.Anel.Acampamento()
                 + CysaNia.Abertura.Objetos.GiroDoAcampamento() * new Vector3(3.5f, 0f, 10f);
        }

        internal static Quaternion Giro(Vector3 npc)
        {
            Vector3 para = CysaNia.Abertura.Objetos.Saida(CysaNia.Abertura.Objetos.PortalDoAcampamento(),
                                                                 CysaNia.Abertura.Objetos.GiroDoAcampamento()) - npc;
            para.y = 0f;
            // Under 0.1 of horizontal distance the direction isn't reliable, so the camp rotation
            // is used instead.
            return para.sqrMagnitude > 0.01f ? Quaternion.LookRotation(para.normalized) : CysaNia.Abertura.Objetos.GiroDoAcampamento();
        }

        // marca o ZDO com a cidade (tier 9) e o papel do morador
        internal static void Marca(ZDO z, string papel)
        {
            if (z == null) { return; }
            // Values are written only when they differ, which avoids repeated ZDO updates.
            if (z.GetInt("mmo_city", 0) != Tier) { z.Set("mmo_city", Tier); }
            if (z.GetString("mmo_city_role", "") != papel) { z.Set("mmo_city_role", papel); }
        }

        // a marca do objeto diz quem é quem
        internal static bool EhMercador(Component c) { return CysaNia.Abertura.Marca.De(c) == CysaNia.Abertura.TipoObjeto.Mercador; }
        internal static bool EhEmissario(Component c) { return CysaNia.Abertura.Marca.De(c) == CysaNia.Abertura.TipoObjeto.Emissario; }
    }

    // o nome dos moradores, para a janela da loja e a missão
    [HarmonyPatch(typeof(Trader), nameof(Trader.Start))]
    internal static class Trader_Start_HelheimPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Trader __instance)
        {
            // Identity comes from the object's ZDO mark, not the prefab, so ordinary Haldor and
            // Hildir keep their names.
            if (Moradores.EhMercador(__instance)) { __instance.m_name = Moradores.NomeMercador; }
            else if (Moradores.EhEmissario(__instance)) { __instance.m_name = Moradores.NomeEmissario; }
        }
    }
}
