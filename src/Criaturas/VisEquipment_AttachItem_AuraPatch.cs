using HarmonyLib;
using UnityEngine;

namespace CysaNia.Criaturas;

// A peça presa num joint entra no brilho dela.
[HarmonyPatch(typeof(VisEquipment), "AttachItem")]
internal static class VisEquipment_AttachItem_AuraPatch
{
    private static void Postfix(VisEquipment __instance, GameObject __result, int itemHash, Transform joint)
    {
        // Without a joint there is nothing on the body to light.
        if (__result == null || joint == null)
        {
            return;
        }
        // Only the helmet slot counts as worn on the body; items held in the hands get mesh
        // flames.
        AuraDeCalor.NaPeca(__instance, __result, itemHash, joint == __instance.m_helmet);
    }
}

// Cada peça de armadura presa ao corpo ganha a aura a cada AttachArmor.
[HarmonyPatch(typeof(VisEquipment), "AttachArmor")]
internal static class VisEquipment_AttachArmor_AuraPatch
{
    /// <summary>
    /// AttachArmor returns every piece it made; each one is passed on with the same item hash.
    /// </summary>
    private static void Postfix(VisEquipment __instance, System.Collections.Generic.List<GameObject> __result,
        int itemHash)
    {
        if (__result == null)
        {
            return;
        }

        foreach (GameObject peca in __result)
        {
            AuraDeCalor.NaPeca(__instance, peca, itemHash, true);
        }
    }
}
