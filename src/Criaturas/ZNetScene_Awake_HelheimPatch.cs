using HarmonyLib;
using UnityEngine;

namespace CysaNia.Criaturas;

/// <summary>Registra as criaturas quando a cena de rede acorda.</summary>
[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class ZNetScene_Awake_HelheimPatch
{
    /// <summary>
    /// Runs after the game's own Awake, so the scene's prefab tables already exist when the
    /// creatures are added.
    /// </summary>
    private static void Postfix(ZNetScene __instance) => Criaturas.Registra(__instance);
}

/// <summary>Aplica o multiplicador de dano das criaturas de Helheim.</summary>
[HarmonyPatch(typeof(Character), "Damage")]
internal static class Character_Damage_HelheimPatch
{
    private static void Prefix(HitData hit)
    {
        if (hit == null) return;
        var atacante = hit.GetAttacker();
        var def = Criaturas.Def(atacante);
        // A multiplier of exactly 1 is skipped; any other value scales every damage type of the
        // hit before the game applies it.
        if (def != null && def.Dano != 1f) hit.m_damage.Modify(def.Dano);
    }
}
