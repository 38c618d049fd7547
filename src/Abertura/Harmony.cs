using HarmonyLib;
using System;
using UnityEngine;

namespace CysaNia.Abertura;

// O portal aqui é onde o jogador entra nas áreas que o mod monta. Damos-lhe os dois bocados que ele não
// tem: o destino dentro da mesma cena e o calor menor.

// Os portais marcados assentam no chão e têm o calor encolhido.
[HarmonyPatch(typeof(TeleportWorld), "Awake")]
internal static class TeleportWorld_Awake_HelheimPatch
{
    private static void Postfix(TeleportWorld __instance)
    {
        // Unmarked portals keep the game's normal behaviour.
        if (!Marca.EhPortal(Marca.De(__instance.m_nview))) { return; }
        Protecao.Assenta(__instance.GetComponent<ZNetView>());

        EncolheCalor(__instance);
    }

    // Encolhe a área de calor do portal para um raio de 4 m (ou uma caixa de 8 m).
    private static void EncolheCalor(TeleportWorld tw)
    {
        foreach (EffectArea ea in tw.GetComponentsInChildren<EffectArea>(true))
        {
            // Só o que aquece.
            if ((ea.m_type & EffectArea.Type.Heat) == 0) { continue; }

            // The collider radius is in local units, so it is divided by scale. The 0.01 floor
            // avoids dividing by zero. For example, with scale 2, radius 2 gives 4 m.
            float escala = Mathf.Max(0.01f, ea.transform.lossyScale.x);
            Collider c = ea.GetComponent<Collider>();

            if (c is SphereCollider sc)
            {
                // sc.radius * escala is the world radius, compared against 4 m.
                float raio = sc.radius * escala;
                if (raio <= 4.0f) { continue; }    // já está em 4 m ou menos

                sc.radius = 4f / escala;
                Plugin.Log.LogInfo($"[Portal] calor do portal: {raio:0.#} m -> {4f} m.");
            }
            else if (c is BoxCollider bc)
            {
                Vector3 dim = Vector3.Scale(bc.size, ea.transform.lossyScale);
                if (dim.x <= 8.0f && dim.z <= 8.0f) { continue; }

                // x and z are each scaled by their own axis, so the box is 8 m wide in world
                // units. The height is left unchanged.
                bc.size = new Vector3(8f / escala, bc.size.y, 8f / Mathf.Max(0.01f, ea.transform.lossyScale.z));
                Plugin.Log.LogInfo($"[Portal] calor do portal (caixa): {dim.x:0.#} x {dim.z:0.#} m -> {8f} m.");
            }
            else
            {
                Plugin.Log.LogInfo($"[Portal] calor do portal com colisor {c?.GetType().Name}: nao mexido.");
            }
        }
    }
}

// Os portais marcados levam direto ao seu destino; os comuns não atravessam entre o Helheim e o resto do mundo.
[HarmonyPatch(typeof(TeleportWorld), "Teleport")]
internal static class TeleportWorld_Teleport_HelheimPatch
{
    private static bool Prefix(TeleportWorld __instance, Player player)
    {
        // With the mod inactive, every portal behaves normally.
        if (player == null || !CysaNia.Mundo.Estado.Ativo) { return true; }

        TipoObjeto lado = Marca.De(__instance.m_nview);

        // Os nossos portais: selados enquanto fechados.
        if (Marca.EhPortal(lado))
        {
            // The seal is checked first, so a sealed portal never checks items or teleports.
            if (!Chaves.EstaAberto)
            {
                player.Message(MessageHud.MessageType.Center, "O portal está selado. Sobreviva à invasão.");
                return false;
            }

            // Mesmo controlo dos portais do jogo: com itens que não atravessam, o portal diz não.
            if (!player.IsTeleportable(__instance.m_allowAllItems))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
                return false;
            }

            if (!Protecao.Destino(lado, out Vector3 destino, out Quaternion rotacao)) { return false; }
            // Returning false skips the game's own teleport, which would look for a linked portal
            // these portals do not use.
            player.TeleportTo(destino, rotacao, true);
            Game.instance.IncrementPlayerStat(PlayerStatType.PortalsUsed);
            return false;
        }

        // Portal comum ligado a outro do outro lado do abismo: não atravessa.
        ZDO ponta = __instance.m_nview != null && __instance.m_nview.IsValid() ? __instance.m_nview.GetZDO() : null;
        // Only linked common portals are checked. An unlinked one goes through the original code.
        ZDO outra = ponta != null ? ZDOMan.instance.GetZDO(ponta.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)) : null;
        // A crossing is blocked when the two ends lie on different sides of the 10500 m boundary.
        if (outra != null && Protecao.NoHelheim(outra.GetPosition()) != Protecao.NoHelheim(__instance.transform.position))
        {
            player.Message(MessageHud.MessageType.Center, "Portais comuns não atravessam o abismo. Use o portal do templo.");
            return false;
        }

        return true;
    }
}

// Os nossos portais têm destino enquanto abertos e escrevem no letreiro onde levam.
[HarmonyPatch(typeof(TeleportWorld), "HaveTarget")]
internal static class TeleportWorld_HaveTarget_HelheimPatch
{
    private static bool Prefix(TeleportWorld __instance, ref bool __result)
    {
        if (!Marca.EhPortal(Marca.De(__instance.m_nview))) { return true; }
        // Open portals report a target so the game shows them as linked and active.
        __result = Chaves.EstaAberto;
        return false;
    }
}

/// <summary>
/// This is the same rule as HaveTarget, so visuals and checks agree.
/// </summary>
[HarmonyPatch(typeof(TeleportWorld), "TargetFound")]
internal static class TeleportWorld_TargetFound_HelheimPatch
{
    private static bool Prefix(TeleportWorld __instance, ref bool __result)
    {
        if (!Marca.EhPortal(Marca.De(__instance.m_nview))) { return true; }
        __result = Chaves.EstaAberto;
        return false;
    }
}

/// <summary>
/// Hover text replaces the portal's rename prompt, so these portals cannot be renamed.
/// </summary>
[HarmonyPatch(typeof(TeleportWorld), "GetHoverText")]
internal static class TeleportWorld_GetHoverText_HelheimPatch
{
    private static bool Prefix(TeleportWorld __instance, ref string __result)
    {
        TipoObjeto lado = Marca.De(__instance.m_nview);
        if (!Marca.EhPortal(lado)) { return true; }

        string onde = Protecao.NomeDoDestino(lado);
        __result = Chaves.EstaAberto
            ? "Portal de Helheim\n<color=#d9c7a8>Leva para " + onde + "</color>"
            : "Portal de Helheim\n<color=#a33>Selado</color>";
        return false;
    }
}

/// <summary>
/// Interaction never opens the rename dialog. It only reports whether the portal is open.
/// </summary>
[HarmonyPatch(typeof(TeleportWorld), "Interact")]
internal static class TeleportWorld_Interact_HelheimPatch
{
    private static bool Prefix(TeleportWorld __instance, Humanoid human, bool hold, ref bool __result)
    {
        if (!Marca.EhPortal(Marca.De(__instance.m_nview))) { return true; }

        // "Usar" (não segurar) diz se está disponível; o atravessar é no Teleport.
        if (!hold && human != null)
        {
            human.Message(MessageHud.MessageType.Center,
                Chaves.EstaAberto ? "Atravesse o portal para viajar." : "O portal está selado.");
        }
        // A tap reports that it was handled. A hold reports false.
        __result = !hold;
        return false;
    }
}

// === Proteção =========================================================================================
//
// Os objetos marcados não levam dano, não se gastam nem se desmontam.

// Sem dano.
[HarmonyPatch(typeof(WearNTear), "Damage")]
internal static class WearNTear_Damage_HelheimPatch
{
    /// <summary>
    /// Returning false skips the original method, so no damage is applied.
    /// </summary>
    private static bool Prefix(WearNTear __instance) => !Protecao.DoHelheim(__instance.m_nview);
}

[HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
internal static class WearNTear_ApplyDamage_HelheimPatch
{
    /// <summary>
    /// __result = false tells the caller that no damage was applied.
    /// </summary>
    private static bool Prefix(WearNTear __instance, ref bool __result)
    {
        if (!Protecao.DoHelheim(__instance.m_nview)) { return true; }
        __result = false;
        return false;
    }
}

// Sem desgaste nem remoção.
[HarmonyPatch(typeof(WearNTear), "UpdateWear")]
internal static class WearNTear_UpdateWear_HelheimPatch
{
    private static bool Prefix(WearNTear __instance) => !Protecao.DoHelheim(__instance.m_nview);
}

[HarmonyPatch(typeof(WearNTear), "Remove")]
internal static class WearNTear_Remove_HelheimPatch
{
    private static bool Prefix(WearNTear __instance) => !Protecao.DoHelheim(__instance.m_nview);
}

// O martelo não desmonta os nossos objetos.
[HarmonyPatch(typeof(Piece), "CanBeRemoved")]
internal static class Piece_CanBeRemoved_HelheimPatch
{
    private static void Postfix(Piece __instance, ref bool __result)
    {
        // This can only turn removal off, never turn it on.
        if (__result && Protecao.DoHelheim(__instance.m_nview)) { __result = false; }
    }
}

// A fogueira do acampamento não gasta combustível.
[HarmonyPatch(typeof(Fireplace), "Awake")]
internal static class Fireplace_Awake_HelheimPatch
{
    private static void Postfix(Fireplace __instance)
    {
        // The braziers keep using fuel. Only the camp fire gets infinite fuel.
        if (Marca.De(__instance.m_nview) != TipoObjeto.Fogueira) { return; }   // só a fogueira; o braseiro gasta combustível
        __instance.m_infiniteFuel = true;
        Protecao.Assenta(__instance.GetComponent<ZNetView>());
    }
}
